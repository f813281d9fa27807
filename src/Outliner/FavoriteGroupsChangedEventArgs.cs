/*
 * Event data naming the document and the set of group ids whose favorite state changed. A null
 * sequence becomes an empty set, and empty ids and duplicates are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner
{
    internal sealed class FavoriteGroupsChangedEventArgs : EventArgs
    {
        public FavoriteGroupsChangedEventArgs(uint documentSerialNumber, IEnumerable<Guid> groupIds)
        {
            DocumentSerialNumber = documentSerialNumber;
            GroupIds = new HashSet<Guid>((groupIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        }

        public uint DocumentSerialNumber { get; }
        public ISet<Guid> GroupIds { get; }
    }
}
