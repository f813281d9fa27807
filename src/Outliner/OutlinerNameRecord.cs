/*
 * Holds per-id naming data and the event payload raised when names of objects or groups change in
 * a document.
 */
namespace ObjectManager.Outliner
{
    internal sealed class OutlinerNameRecord
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public OutlinerNameOwnership Ownership { get; set; }
        public string? Command { get; set; }
        public int OperationNumber { get; set; }
        public string? Role { get; set; }
        public string? LineageRoot { get; set; }

        /// <summary>
        /// Copies all seven properties into a new record; the strings are immutable, so the copy
        /// can be edited without affecting this one.
        /// </summary>
        public OutlinerNameRecord Clone()
        {
            return new OutlinerNameRecord
            {
                Id = Id,
                Name = Name,
                Ownership = Ownership,
                Command = Command,
                OperationNumber = OperationNumber,
                Role = Role,
                LineageRoot = LineageRoot
            };
        }
    }

    internal sealed class OutlinerNamesChangedEventArgs : EventArgs
    {
        public OutlinerNamesChangedEventArgs(
            uint documentSerialNumber,
            IEnumerable<Guid>? objectIds,
            IEnumerable<Guid>? groupIds)
        {
            DocumentSerialNumber = documentSerialNumber;
            // Null inputs become empty sets, duplicates collapse, and Guid.Empty is removed
            // afterwards, so handlers never see an empty id in either set.
            ObjectIds = new HashSet<Guid>(objectIds ?? Enumerable.Empty<Guid>());
            GroupIds = new HashSet<Guid>(groupIds ?? Enumerable.Empty<Guid>());
            ObjectIds.Remove(Guid.Empty);
            GroupIds.Remove(Guid.Empty);
        }

        public uint DocumentSerialNumber { get; }
        public ISet<Guid> ObjectIds { get; }
        public ISet<Guid> GroupIds { get; }
    }
}
