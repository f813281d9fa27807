/*
 * Stores, per open document, an integer order for each group within a layer, keyed by a group and
 * layer slice key, and applies ordering changes with undo support. SetSequence turns an ordered
 * list of groups into desired order values. Apply compares those with the current values,
 * registers an undo record and writes them, and the undo handler swaps stored and current values
 * so undo and redo alternate. A null value in the undo maps means the key had no order and is
 * removed on restore. Write and Read persist the orders as a count followed by group id, layer id
 * and order triples, and entries are dropped when a document closes.
 */
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;

namespace ObjectManager.Outliner
{
    /// <summary>
    /// The keys are copied into a new set, so duplicates collapse and a null sequence becomes an
    /// empty set.
    /// </summary>
    internal sealed class GroupOrderChangedEventArgs : EventArgs
    {
        public GroupOrderChangedEventArgs(
            uint documentSerialNumber,
            IEnumerable<OutlinerGroupSliceKey>? keys)
        {
            DocumentSerialNumber = documentSerialNumber;
            Keys = new HashSet<OutlinerGroupSliceKey>(keys ?? Enumerable.Empty<OutlinerGroupSliceKey>());
        }

        public uint DocumentSerialNumber { get; }
        public ISet<OutlinerGroupSliceKey> Keys { get; }
    }

    internal sealed class GroupOrderDocumentStore : IDisposable
    {
        /// <summary>
        /// Undo payload holding the prior order of each touched key, where null means the key had
        /// no stored order.
        /// </summary>
        private sealed class UndoTag
        {
            public UndoTag(
                uint documentSerialNumber,
                IDictionary<OutlinerGroupSliceKey, int?> values)
            {
                DocumentSerialNumber = documentSerialNumber;
                Values = new Dictionary<OutlinerGroupSliceKey, int?>(values);
            }

            public uint DocumentSerialNumber { get; }
            public IDictionary<OutlinerGroupSliceKey, int?> Values { get; }
        }

        /// <summary>
        /// Upper bound on the entry count read from an archive, checked before the read loop runs.
        /// </summary>
        private const int MaxEntryCount = 1_000_000;

        private bool _disposed;
        private readonly object _sync = new();
        /// <summary>
        /// Runtime serial number to (group, layer) key to order value.
        /// </summary>
        private readonly Dictionary<uint, Dictionary<OutlinerGroupSliceKey, int>> _ordersByDocument = new();

        public GroupOrderDocumentStore()
        {
            RhinoDoc.CloseDocument += OnDocumentClosed;
        }

        public event EventHandler<GroupOrderChangedEventArgs>? Changed;

        public IDictionary<OutlinerGroupSliceKey, int> GetOrders(uint documentSerialNumber)
        {
            lock (_sync)
            {
                return _ordersByDocument.TryGetValue(documentSerialNumber, out Dictionary<OutlinerGroupSliceKey, int>? orders)
                    ? new Dictionary<OutlinerGroupSliceKey, int>(orders)
                    : new Dictionary<OutlinerGroupSliceKey, int>();
            }
        }

        public bool SetSequence(
            RhinoDoc doc,
            Guid layerId,
            IEnumerable<Guid> groupIds,
            bool registerUndo = true)
        {
            if (doc == null || layerId == Guid.Empty)
                return false;

            // Empty ids are dropped and only the first occurrence of a repeated id is kept, so
            // positions follow the cleaned list.
            List<Guid> sequence = (groupIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            if (sequence.Count == 0)
                return false;

            // Example: groupIds [G2, Empty, G1, G2] on layer L gives the sequence [G2, G1] and
            // desired {(G2, L): 0, (G1, L): 1}. Keys for other groups on L are not in desired and
            // keep their stored values.
            Dictionary<OutlinerGroupSliceKey, int?> desired = sequence
                .Select((groupId, order) => new KeyValuePair<OutlinerGroupSliceKey, int>(
                    new OutlinerGroupSliceKey(groupId, layerId),
                    order))
                .ToDictionary(item => item.Key, item => (int?)item.Value);

            return Apply(doc, desired, registerUndo);
        }

        public void Write(RhinoDoc? doc, BinaryArchiveWriter archive)
        {
            IDictionary<OutlinerGroupSliceKey, int> orders = doc != null
                ? GetOrders(doc.RuntimeSerialNumber)
                : new Dictionary<OutlinerGroupSliceKey, int>();
            archive.WriteInt(orders.Count);
            // Sorted by layer, then order, then group id, so the output doesn't depend on
            // dictionary enumeration order.
            foreach (KeyValuePair<OutlinerGroupSliceKey, int> entry in orders
                .OrderBy(item => item.Key.LayerId)
                .ThenBy(item => item.Value)
                .ThenBy(item => item.Key.GroupId))
            {
                archive.WriteGuid(entry.Key.GroupId);
                archive.WriteGuid(entry.Key.LayerId);
                archive.WriteInt(entry.Value);
            }
        }

        public void Read(RhinoDoc? doc, BinaryArchiveReader archive)
        {
            if (doc == null)
                return;

            int count = archive.ReadInt();
            // A count outside 0 to MaxEntryCount aborts the read with an exception and leaves this
            // document's stored orders as they were.
            if (count < 0 || count > MaxEntryCount)
                throw new InvalidOperationException("Invalid Object Outliner group order data.");

            Dictionary<OutlinerGroupSliceKey, int> imported = new();
            for (int index = 0; index < count; index++)
            {
                Guid groupId = archive.ReadGuid();
                Guid layerId = archive.ReadGuid();
                int order = archive.ReadInt();
                // Entries with an empty group or layer id are skipped; a repeated key keeps the
                // last order read.
                if (groupId != Guid.Empty && layerId != Guid.Empty)
                    imported[new OutlinerGroupSliceKey(groupId, layerId)] = order;
            }

            lock (_sync)
            {
                // Replaces this document's orders wholesale; unlike SetSequence, no Changed event
                // is raised here.
                _ordersByDocument[doc.RuntimeSerialNumber] = imported;
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            RhinoDoc.CloseDocument -= OnDocumentClosed;
            lock (_sync)
            {
                _ordersByDocument.Clear();
            }
        }

        private bool Apply(
            RhinoDoc doc,
            IDictionary<OutlinerGroupSliceKey, int?> desired,
            bool registerUndo)
        {
            // Capture returns one entry for every key in desired, so the indexer below always
            // finds a value.
            IDictionary<OutlinerGroupSliceKey, int?> before = Capture(doc.RuntimeSerialNumber, desired.Keys);
            // A null before-value only matches a null desired value, so a key with no stored order
            // always counts as a change when SetSequence gives it a position.
            if (desired.All(entry => before[entry.Key] == entry.Value))
            {
                return false;
            }

            // The undo record stores the before-values captured above, not the desired ones.
            if (registerUndo)
            {
                doc.AddCustomUndoEvent(
                    OutlinerStrings.UndoReorderGroups,
                    OnUndo,
                    new UndoTag(doc.RuntimeSerialNumber, before));
            }

            ApplyValues(doc.RuntimeSerialNumber, desired);
            doc.Modified = true;
            RaiseChanged(doc.RuntimeSerialNumber, desired.Keys);
            return true;
        }

        private IDictionary<OutlinerGroupSliceKey, int?> Capture(
            uint documentSerialNumber,
            IEnumerable<OutlinerGroupSliceKey> keys)
        {
            IDictionary<OutlinerGroupSliceKey, int> current = GetOrders(documentSerialNumber);
            // Distinct keeps ToDictionary from throwing on a repeated key; keys with no stored
            // order map to null.
            return keys.Distinct().ToDictionary(
                key => key,
                key => current.TryGetValue(key, out int order) ? (int?)order : null);
        }

        private void ApplyValues(
            uint documentSerialNumber,
            IDictionary<OutlinerGroupSliceKey, int?> values)
        {
            lock (_sync)
            {
                if (!_ordersByDocument.TryGetValue(documentSerialNumber, out Dictionary<OutlinerGroupSliceKey, int>? orders))
                {
                    orders = new Dictionary<OutlinerGroupSliceKey, int>();
                    _ordersByDocument[documentSerialNumber] = orders;
                }

                foreach (KeyValuePair<OutlinerGroupSliceKey, int?> value in values)
                {
                    // A null value removes the key, which is how undo erases orders that didn't
                    // exist before the change.
                    if (value.Value.HasValue)
                        orders[value.Key] = value.Value.Value;
                    else
                        orders.Remove(value.Key);
                }
            }
        }

        /// <summary>
        /// Captures the current values of the same keys, registers itself again with them so the
        /// next undo or redo reverses this one, and then applies the stored values. The capture has
        /// to come first, or it would record the restored values. Tags of another type or for
        /// another document are ignored.
        /// </summary>
        private void OnUndo(object? sender, CustomUndoEventArgs e)
        {
            if (!(e.Tag is UndoTag tag) ||
                e.Document == null ||
                e.Document.RuntimeSerialNumber != tag.DocumentSerialNumber)
            {
                return;
            }

            IDictionary<OutlinerGroupSliceKey, int?> redo = Capture(tag.DocumentSerialNumber, tag.Values.Keys);
            e.Document.AddCustomUndoEvent(
                OutlinerStrings.UndoReorderGroups,
                OnUndo,
                new UndoTag(tag.DocumentSerialNumber, redo));
            ApplyValues(tag.DocumentSerialNumber, tag.Values);
            RaiseChanged(tag.DocumentSerialNumber, tag.Values.Keys);
        }

        /// <summary>
        /// The closed document's serial number no longer identifies an open document, so its orders
        /// are dropped.
        /// </summary>
        private void OnDocumentClosed(object? sender, DocumentEventArgs e)
        {
            lock (_sync)
            {
                _ordersByDocument.Remove(e.DocumentSerialNumber);
            }
        }

        private void RaiseChanged(
            uint documentSerialNumber,
            IEnumerable<OutlinerGroupSliceKey> keys)
        {
            Changed?.Invoke(this, new GroupOrderChangedEventArgs(documentSerialNumber, keys));
        }
    }
}
