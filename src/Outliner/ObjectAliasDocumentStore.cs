/*
 * Keeps name records for Rhino objects and groups, keyed first by a document's runtime serial
 * number and then by id, and saves them to and loads them from a document archive. Setters store a
 * normalized record only when some field differs from the stored one. They then mark the document
 * modified and raise Changed with the affected id. Lookups hand out Clone() copies rather than the
 * stored instances. Write drops records whose object or group is gone or whose name has drifted,
 * then emits version, object records and group records in the order Read consumes them. A single
 * lock guards the map, Changed is raised outside it, and closing a document discards its entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace ObjectManager.Outliner
{
    internal sealed class ObjectAliasDocumentStore : IDisposable
    {
        /// <summary>
        /// Written first by Write and checked first by Read, which throws on any other value.
        /// </summary>
        private const int FormatVersion = 1;
        /// <summary>
        /// Caps the entry count read from an archive; any count outside 0 to 1,000,000 throws
        /// before the record loop starts.
        /// </summary>
        private const int MaxEntryCount = 1_000_000;

        /// <summary>
        /// Lets Dispose run its unsubscribe and clear only once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Guards _namesByDocument and the dictionaries inside each DocumentNames entry.
        /// </summary>
        private readonly object _sync = new object();
        private readonly IDictionary<uint, DocumentNames> _namesByDocument = new Dictionary<uint, DocumentNames>();

        public ObjectAliasDocumentStore()
        {
            // Subscribes to a static Rhino event, so the handler stays attached until Dispose
            // removes it.
            RhinoDoc.CloseDocument += OnDocumentClosed;
        }

        /// <summary>
        /// Raised by Read and Set after the lock is released, so handlers may call back into this
        /// store without deadlocking on _sync.
        /// </summary>
        public event EventHandler<OutlinerNamesChangedEventArgs> Changed;

        public bool TryGetObject(uint documentSerialNumber, Guid objectId, out OutlinerNameRecord record)
        {
            return TryGet(documentSerialNumber, objectId, false, out record);
        }

        public bool TryGetGroup(uint documentSerialNumber, Guid groupId, out OutlinerNameRecord record)
        {
            return TryGet(documentSerialNumber, groupId, true, out record);
        }

        public bool SetObject(
            RhinoDoc doc,
            Guid objectId,
            string name,
            OutlinerNameOwnership ownership,
            string command,
            int operationNumber,
            string role,
            string lineageRoot)
        {
            return Set(doc, objectId, false, name, ownership, command, operationNumber, role, lineageRoot);
        }

        public bool SetGroup(
            RhinoDoc doc,
            Guid groupId,
            string name,
            OutlinerNameOwnership ownership,
            string command,
            int operationNumber,
            string role,
            string lineageRoot)
        {
            return Set(doc, groupId, true, name, ownership, command, operationNumber, role, lineageRoot);
        }

        /// <summary>
        /// Copies only object records, never group records. An unknown serial number yields an
        /// empty dictionary rather than null.
        /// </summary>
        public IReadOnlyDictionary<Guid, OutlinerNameRecord> GetObjectSnapshot(uint documentSerialNumber)
        {
            lock (_sync)
            {
                if (!_namesByDocument.TryGetValue(documentSerialNumber, out DocumentNames names))
                    return new Dictionary<Guid, OutlinerNameRecord>();

                return names.Objects.ToDictionary(item => item.Key, item => item.Value.Clone());
            }
        }

        public void Write(RhinoDoc doc, BinaryArchiveWriter archive)
        {
            // The version is written even for a null document, so the archive layout always starts
            // the same way.
            archive.WriteInt(FormatVersion);
            if (doc == null)
            {
                // Two zero counts stand for an empty object list and an empty group list, matching
                // what Read and ReadRecords expect.
                archive.WriteInt(0);
                archive.WriteInt(0);
                return;
            }

            List<OutlinerNameRecord> objectRecords;
            List<OutlinerNameRecord> groupRecords;
            // Filtered copies are taken under the lock and the archive is written after it is
            // released.
            lock (_sync)
            {
                if (!_namesByDocument.TryGetValue(doc.RuntimeSerialNumber, out DocumentNames names))
                {
                    objectRecords = new List<OutlinerNameRecord>();
                    groupRecords = new List<OutlinerNameRecord>();
                }
                else
                {
                    objectRecords = names.Objects.Values
                        .Where(item => ShouldPersistObject(doc, item))
                        .Select(item => item.Clone())
                        .ToList();
                    groupRecords = names.Groups.Values
                        .Where(item => ShouldPersistGroup(doc, item))
                        .Select(item => item.Clone())
                        .ToList();
                }
            }

            WriteRecords(archive, objectRecords);
            WriteRecords(archive, groupRecords);
        }

        public void Read(RhinoDoc doc, BinaryArchiveReader archive)
        {
            if (doc == null)
                return;

            int version = archive.ReadInt();
            if (version != FormatVersion)
                throw new InvalidOperationException("Unsupported Object Outliner naming format.");

            // Records are parsed into a fresh DocumentNames before locking. If ReadRecords throws,
            // the document's existing entry is left untouched.
            var names = new DocumentNames();
            ReadRecords(archive, names.Objects);
            ReadRecords(archive, names.Groups);
            lock (_sync)
            {
                // Replaces the document's whole entry; records not in the archive are discarded
                // rather than merged.
                _namesByDocument[doc.RuntimeSerialNumber] = names;
            }

            // Reports every loaded id so listeners can refresh all of them at once.
            RaiseChanged(
                doc.RuntimeSerialNumber,
                names.Objects.Keys,
                names.Groups.Keys);
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            // Unsubscribing releases the static event's reference to this store.
            RhinoDoc.CloseDocument -= OnDocumentClosed;
            lock (_sync)
            {
                _namesByDocument.Clear();
            }
        }

        private bool TryGet(uint documentSerialNumber, Guid id, bool group, out OutlinerNameRecord record)
        {
            record = null;
            // A zero serial number or empty id is rejected before taking the lock.
            if (documentSerialNumber == 0 || id == Guid.Empty)
                return false;

            lock (_sync)
            {
                if (!_namesByDocument.TryGetValue(documentSerialNumber, out DocumentNames names))
                    return false;

                IDictionary<Guid, OutlinerNameRecord> target = group ? names.Groups : names.Objects;
                if (!target.TryGetValue(id, out OutlinerNameRecord existingRecord))
                    return false;

                record = existingRecord.Clone();
                return true;
            }
        }

        private bool Set(
            RhinoDoc doc,
            Guid id,
            bool group,
            string name,
            OutlinerNameOwnership ownership,
            string command,
            int operationNumber,
            string role,
            string lineageRoot)
        {
            // Blank names are refused, so a record can never hold an empty name through Set.
            if (doc == null || id == Guid.Empty || string.IsNullOrWhiteSpace(name))
                return false;

            // Values are normalized before comparison. For example, name " Bolt " becomes "Bolt"
            // and operationNumber -5 becomes 0, so a call differing only in those ways counts as
            // no change.
            var replacement = new OutlinerNameRecord
            {
                Id = id,
                Name = name.Trim(),
                Ownership = ownership,
                Command = command ?? string.Empty,
                OperationNumber = Math.Max(0, operationNumber),
                Role = role ?? string.Empty,
                LineageRoot = (lineageRoot ?? string.Empty).Trim(),
            };

            bool changed = false;
            lock (_sync)
            {
                // The first Set for a document creates its entry.
                if (!_namesByDocument.TryGetValue(doc.RuntimeSerialNumber, out DocumentNames names))
                {
                    names = new DocumentNames();
                    _namesByDocument[doc.RuntimeSerialNumber] = names;
                }

                IDictionary<Guid, OutlinerNameRecord> target = group ? names.Groups : names.Objects;
                // A missing id or any field difference replaces the stored record with the new
                // instance.
                if (!target.TryGetValue(id, out OutlinerNameRecord current) || !SameRecord(current, replacement))
                {
                    target[id] = replacement;
                    changed = true;
                }
            }

            // An identical record returns false without touching the document or raising Changed.
            if (!changed)
                return false;

            // Flags the document as having unsaved changes so the new name reaches the next Write.
            doc.Modified = true;
            // Only the list matching the record kind carries the id; the other list is empty.
            if (group)
                RaiseChanged(doc.RuntimeSerialNumber, Array.Empty<Guid>(), new[] { id });
            else
                RaiseChanged(doc.RuntimeSerialNumber, new[] { id }, Array.Empty<Guid>());

            return true;
        }

        /// <summary>
        /// Compares every field with ordinal string equality. A null on either side counts as
        /// different, which makes Set replace the record.
        /// </summary>
        private static bool SameRecord(OutlinerNameRecord left, OutlinerNameRecord right)
        {
            return left != null &&
                right != null &&
                left.Id == right.Id &&
                left.Ownership == right.Ownership &&
                left.OperationNumber == right.OperationNumber &&
                string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
                string.Equals(left.Command, right.Command, StringComparison.Ordinal) &&
                string.Equals(left.Role, right.Role, StringComparison.Ordinal) &&
                string.Equals(left.LineageRoot, right.LineageRoot, StringComparison.Ordinal);
        }

        /// <summary>
        /// A missing or deleted object is dropped. A ManagedAlias record is kept only while the
        /// object has no name or ObjectNamingService recognizes its name as managed. Any other
        /// record is kept only while the object's name equals record.Name exactly, so renaming
        /// "Bolt" to "Nut" drops it.
        /// </summary>
        private static bool ShouldPersistObject(RhinoDoc doc, OutlinerNameRecord record)
        {
            RhinoObject rhinoObject = doc?.Objects.FindId(record.Id);
            if (rhinoObject == null || rhinoObject.IsDeleted)
                return false;

            string current = rhinoObject.Attributes.Name ?? string.Empty;
            if (record.Ownership == OutlinerNameOwnership.ManagedAlias)
            {
                return string.IsNullOrWhiteSpace(current) ||
                    ObjectNamingService.TryGetManagedName(rhinoObject, out _);
            }

            return string.Equals(current, record.Name, StringComparison.Ordinal);
        }

        /// <summary>
        /// Same rule as for objects, except a ManagedAlias group record survives only while the
        /// group has no name.
        /// </summary>
        private static bool ShouldPersistGroup(RhinoDoc doc, OutlinerNameRecord record)
        {
            Group group = doc?.Groups.FindId(record.Id);
            if (group == null || group.IsDeleted)
                return false;

            string current = doc.Groups.GroupName(group.Index) ?? string.Empty;
            if (record.Ownership == OutlinerNameOwnership.ManagedAlias)
                return string.IsNullOrWhiteSpace(current);

            return string.Equals(current, record.Name, StringComparison.Ordinal);
        }

        private static void WriteRecords(BinaryArchiveWriter archive, IEnumerable<OutlinerNameRecord> records)
        {
            // Null and empty-id records are removed before counting, so the written count matches
            // the entries that follow. Sorting by id gives the same byte order for the same
            // contents.
            List<OutlinerNameRecord> items = (records ?? Enumerable.Empty<OutlinerNameRecord>())
                .Where(item => item != null && item.Id != Guid.Empty)
                .OrderBy(item => item.Id)
                .ToList();

            archive.WriteInt(items.Count);
            foreach (OutlinerNameRecord item in items)
            {
                archive.WriteGuid(item.Id);
                archive.WriteString(item.Name ?? string.Empty);
                // Ownership is stored as its integer value; ReadRecords skips values the enum does
                // not define.
                archive.WriteInt((int)item.Ownership);
                archive.WriteString(item.Command ?? string.Empty);
                archive.WriteInt(Math.Max(0, item.OperationNumber));
                archive.WriteString(item.Role ?? string.Empty);
                archive.WriteString(item.LineageRoot ?? string.Empty);
            }
        }

        private static void ReadRecords(BinaryArchiveReader archive, IDictionary<Guid, OutlinerNameRecord> destination)
        {
            // Rejects a negative or oversized count before allocating anything for it.
            int count = archive.ReadInt();
            if (count < 0 || count > MaxEntryCount)
                throw new InvalidOperationException("Invalid Object Outliner naming entry count.");

            for (int index = 0; index < count; index++)
            {
                Guid id = archive.ReadGuid();
                string name = archive.ReadString() ?? string.Empty;
                int ownershipValue = archive.ReadInt();
                string command = archive.ReadString() ?? string.Empty;
                int operationNumber = Math.Max(0, archive.ReadInt());
                string role = archive.ReadString() ?? string.Empty;
                string lineageRoot = archive.ReadString() ?? string.Empty;

                // Every field is read before this check, so skipping a bad entry keeps the stream
                // aligned on the next one.
                if (id == Guid.Empty ||
                    string.IsNullOrWhiteSpace(name) ||
                    !Enum.IsDefined(typeof(OutlinerNameOwnership), ownershipValue))
                {
                    continue;
                }

                // If the archive repeats an id, the later entry overwrites the earlier one.
                destination[id] = new OutlinerNameRecord
                {
                    Id = id,
                    Name = name,
                    Ownership = (OutlinerNameOwnership)ownershipValue,
                    Command = command,
                    OperationNumber = operationNumber,
                    Role = role,
                    LineageRoot = lineageRoot,
                };
            }
        }

        private void OnDocumentClosed(object sender, DocumentEventArgs e)
        {
            if (e?.Document == null)
                return;

            lock (_sync)
            {
                // Dropping the entry frees the document's records; a later Set for the same serial
                // number starts a fresh entry.
                _namesByDocument.Remove(e.Document.RuntimeSerialNumber);
            }
        }

        private void RaiseChanged(
            uint documentSerialNumber,
            IEnumerable<Guid> objectIds,
            IEnumerable<Guid> groupIds)
        {
            // Handlers run synchronously on the calling thread.
            Changed?.Invoke(this, new OutlinerNamesChangedEventArgs(documentSerialNumber, objectIds, groupIds));
        }

        /// <summary>
        /// Objects and groups keep separate maps, so the same Guid can hold one record in each.
        /// </summary>
        private sealed class DocumentNames
        {
            public IDictionary<Guid, OutlinerNameRecord> Objects { get; } =
                new Dictionary<Guid, OutlinerNameRecord>();

            public IDictionary<Guid, OutlinerNameRecord> Groups { get; } =
                new Dictionary<Guid, OutlinerNameRecord>();
        }
    }
}
