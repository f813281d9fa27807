/*
 * Keeps a per-document set of favorite group ids in memory, keyed by the document's runtime serial
 * number, and lets callers change it with undo support and persist it through a binary archive.
 * SetFavorites and the undo handler both record the prior state, change the set under a lock and
 * then raise Changed outside the lock. Write and Read store the set as a count followed by ids. A
 * document's entry is dropped when that document closes, and Dispose unhooks the close handler and
 * clears every entry.
 */
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;

namespace ObjectManager.Outliner
{
    internal sealed class FavoriteDocumentStore : IDisposable
    {
        /// <summary>
        /// Undo payload holding the document it belongs to and, for each group id touched, whether
        /// it was a favorite before the change. The constructor copies the dictionary, so later
        /// edits to the caller's map don't alter what undo restores.
        /// </summary>
        private sealed class UndoTag
        {
            public UndoTag(uint documentSerialNumber, IDictionary<Guid, bool> states)
            {
                DocumentSerialNumber = documentSerialNumber;
                States = new Dictionary<Guid, bool>(states);
            }

            public uint DocumentSerialNumber { get; }
            public IDictionary<Guid, bool> States { get; }
        }

        private bool _disposed;
        private readonly object _sync = new();
        /// <summary>
        /// Runtime serial number to favorite group ids; a document with no entry simply has no
        /// favorites.
        /// </summary>
        private readonly Dictionary<uint, HashSet<Guid>> _favoritesByDocument = new();

        public FavoriteDocumentStore()
        {
            RhinoDoc.CloseDocument += OnCloseDocument;
        }

        public event EventHandler<FavoriteGroupsChangedEventArgs>? Changed;

        public bool IsFavorite(uint documentSerialNumber, Guid groupId)
        {
            lock (_sync)
            {
                // Guid.Empty is never a favorite, and a document with no set answers false without
                // one being created.
                return groupId != Guid.Empty &&
                       _favoritesByDocument.TryGetValue(documentSerialNumber, out HashSet<Guid>? ids) &&
                       ids.Contains(groupId);
            }
        }

        public ISet<Guid> GetFavorites(uint documentSerialNumber)
        {
            lock (_sync)
            {
                // Returns a copy, so callers can enumerate or modify it without holding the lock
                // or changing stored state.
                return _favoritesByDocument.TryGetValue(documentSerialNumber, out HashSet<Guid>? ids)
                    ? new HashSet<Guid>(ids)
                    : new HashSet<Guid>();
            }
        }

        public bool SetFavorites(
            RhinoDoc doc,
            IEnumerable<Guid> groupIds,
            bool favorite,
            bool registerUndo = true)
        {
            if (doc == null)
                return false;

            // A null sequence is treated as empty, Guid.Empty is dropped, and duplicates collapse
            // in the set.
            HashSet<Guid> uniqueIds = new(
                (groupIds ?? Enumerable.Empty<Guid>())
                    .Where(id => id != Guid.Empty));
            if (uniqueIds.Count == 0)
                return false;

            // Example: favorite = true for {A, B} where only A is already a favorite gives
            // previous {A: true, B: false}. Since not every value equals true the change goes
            // ahead, and undo later restores A as a favorite and B as not.
            IDictionary<Guid, bool> previous = CaptureStates(doc.RuntimeSerialNumber, uniqueIds);
            // When nothing would change, no undo record, Modified flag or event is produced.
            if (previous.Values.All(value => value == favorite))
                return false;

            if (registerUndo)
            {
                // The undo record holds the pre-change states captured above, so it must be built
                // from previous and not from the new values.
                doc.AddCustomUndoEvent(
                    OutlinerStrings.UndoChangeFavorites,
                    OnUndoFavorites,
                    new UndoTag(doc.RuntimeSerialNumber, previous));
            }

            ApplyStates(
                doc.RuntimeSerialNumber,
                uniqueIds.ToDictionary(id => id, _ => favorite));
            doc.Modified = true;
            RaiseChanged(doc.RuntimeSerialNumber, uniqueIds);
            return true;
        }

        public void Write(RhinoDoc? doc, BinaryArchiveWriter archive)
        {
            // With no document an empty set is written, so the archive still starts with a count.
            ISet<Guid> favorites = doc != null ? GetFavorites(doc.RuntimeSerialNumber) : new HashSet<Guid>();
            archive.WriteInt(favorites.Count);
            // Sorting makes the written data independent of hash-set enumeration order.
            foreach (Guid id in favorites.OrderBy(id => id))
                archive.WriteGuid(id);
        }

        public void Read(RhinoDoc? doc, BinaryArchiveReader archive)
        {
            if (doc == null)
                return;

            // A negative count is treated as zero; empty ids are skipped, so the imported set can
            // be smaller than the count.
            int count = Math.Max(0, archive.ReadInt());
            HashSet<Guid> imported = new();
            for (int index = 0; index < count; index++)
            {
                Guid id = archive.ReadGuid();
                if (id != Guid.Empty)
                    imported.Add(id);
            }

            lock (_sync)
            {
                // Replaces rather than merges, so favorites held for this document before reading
                // are discarded.
                _favoritesByDocument[doc.RuntimeSerialNumber] = imported;
            }
            RaiseChanged(doc.RuntimeSerialNumber, imported);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            RhinoDoc.CloseDocument -= OnCloseDocument;
            lock (_sync)
            {
                _favoritesByDocument.Clear();
            }
        }

        private IDictionary<Guid, bool> CaptureStates(
            uint documentSerialNumber,
            IEnumerable<Guid> groupIds)
        {
            ISet<Guid> current = GetFavorites(documentSerialNumber);
            return groupIds.ToDictionary(groupId => groupId, current.Contains);
        }

        private void ApplyStates(uint documentSerialNumber, IDictionary<Guid, bool> states)
        {
            lock (_sync)
            {
                if (!_favoritesByDocument.TryGetValue(documentSerialNumber, out HashSet<Guid>? favorites))
                {
                    favorites = new HashSet<Guid>();
                    _favoritesByDocument[documentSerialNumber] = favorites;
                }

                foreach (KeyValuePair<Guid, bool> state in states)
                {
                    if (state.Value)
                        favorites.Add(state.Key);
                    else
                        favorites.Remove(state.Key);
                }
            }
        }

        /// <summary>
        /// Undo and redo share this handler. It first captures the current states of the same ids,
        /// registers itself again with that capture so the next undo or redo swaps back, and only
        /// then applies the stored states. Capturing after applying would record the restored
        /// values and make the redo do nothing. Tags of another type or for another document are
        /// ignored.
        /// </summary>
        private void OnUndoFavorites(object? sender, CustomUndoEventArgs e)
        {
            if (!(e.Tag is UndoTag tag) ||
                e.Document == null ||
                e.Document.RuntimeSerialNumber != tag.DocumentSerialNumber)
                return;

            IDictionary<Guid, bool> redo = CaptureStates(
                tag.DocumentSerialNumber,
                tag.States.Keys);
            e.Document.AddCustomUndoEvent(
                OutlinerStrings.UndoChangeFavorites,
                OnUndoFavorites,
                new UndoTag(tag.DocumentSerialNumber, redo));
            ApplyStates(tag.DocumentSerialNumber, tag.States);
            RaiseChanged(tag.DocumentSerialNumber, tag.States.Keys);
        }

        /// <summary>
        /// Serial numbers identify documents only while they are open, so the closed document's
        /// entry is removed.
        /// </summary>
        private void OnCloseDocument(object? sender, DocumentEventArgs e)
        {
            lock (_sync)
            {
                _favoritesByDocument.Remove(e.DocumentSerialNumber);
            }
        }

        private void RaiseChanged(uint documentSerialNumber, IEnumerable<Guid> groupIds)
        {
            Changed?.Invoke(this, new FavoriteGroupsChangedEventArgs(documentSerialNumber, groupIds));
        }
    }
}
