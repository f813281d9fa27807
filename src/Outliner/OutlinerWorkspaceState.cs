/*
 * Holds one document's outliner view settings: filters, search text, expansion states, selection
 * and an isolation snapshot. Clone gives a copy whose collections are new containers holding the
 * same entries and whose isolation is cloned, which the document store uses whenever state crosses
 * its boundary.
 */
using System;
using System.Collections.Generic;

namespace ObjectManager.Outliner
{
    internal sealed class OutlinerWorkspaceState
    {
        /// <summary>
        /// The store neither queues nor applies a restore for a document whose state is not
        /// initialized.
        /// </summary>
        public bool Initialized { get; set; }
        public bool WasFullyLoaded { get; set; }
        public int LastObjectCount { get; set; }
        public int LastProjectedRowCount { get; set; }
        public string SearchText { get; set; } = string.Empty;
        public OutlinerLayerScopeMode LayerScope { get; set; }
        public OutlinerLayerVisibilityFilter LayerVisibility { get; set; }
        public OutlinerLockFilter LayerLock { get; set; }
        public OutlinerLayerOccupancyFilter LayerOccupancy { get; set; }
        public bool FavoritesOnly { get; set; }
        public bool SelectedObjectsOnly { get; set; }
        public bool UserNamedOnly { get; set; }
        public OutlinerDisplayMode DisplayMode { get; set; }
        public Dictionary<Guid, bool> LayerExpansion { get; } = new Dictionary<Guid, bool>();
        public Dictionary<OutlinerGroupSliceKey, bool> GroupExpansion { get; } = new Dictionary<OutlinerGroupSliceKey, bool>();
        public Dictionary<Guid, bool> HistoryExpansion { get; } = new Dictionary<Guid, bool>();
        public HashSet<Guid> FilterLayerIds { get; } = new HashSet<Guid>();
        public HashSet<OutlinerIconKind> ObjectTypes { get; } = new HashSet<OutlinerIconKind>();
        /// <summary>
        /// Starts true, whereas the other boolean settings start false.
        /// </summary>
        public bool CompactHistory { get; set; } = true;
        /// <summary>
        /// Ids applied as the document's selection when the workspace is restored after opening.
        /// </summary>
        public HashSet<Guid> SelectedObjectIds { get; } = new HashSet<Guid>();
        public HashSet<Guid> SelectedLayerIds { get; } = new HashSet<Guid>();
        /// <summary>
        /// Null means no isolation is recorded; the store moves archived values out of here after
        /// reading.
        /// </summary>
        public OutlinerIsolateSnapshot? Isolation { get; set; }

        /// <summary>
        /// A null SearchText becomes empty in the copy; collection properties have no setters, so
        /// their contents are copied into the clone's own containers.
        /// </summary>
        public OutlinerWorkspaceState Clone()
        {
            OutlinerWorkspaceState clone = new OutlinerWorkspaceState
            {
                Initialized = Initialized,
                WasFullyLoaded = WasFullyLoaded,
                LastObjectCount = LastObjectCount,
                LastProjectedRowCount = LastProjectedRowCount,
                SearchText = SearchText ?? string.Empty,
                LayerScope = LayerScope,
                LayerVisibility = LayerVisibility,
                LayerLock = LayerLock,
                LayerOccupancy = LayerOccupancy,
                FavoritesOnly = FavoritesOnly,
                SelectedObjectsOnly = SelectedObjectsOnly,
                UserNamedOnly = UserNamedOnly,
                DisplayMode = DisplayMode,
                CompactHistory = CompactHistory,
                Isolation = Isolation?.Clone(),
            };
            CopyDictionary(LayerExpansion, clone.LayerExpansion);
            CopyDictionary(GroupExpansion, clone.GroupExpansion);
            CopyDictionary(HistoryExpansion, clone.HistoryExpansion);
            clone.FilterLayerIds.UnionWith(FilterLayerIds);
            clone.ObjectTypes.UnionWith(ObjectTypes);
            clone.SelectedObjectIds.UnionWith(SelectedObjectIds);
            clone.SelectedLayerIds.UnionWith(SelectedLayerIds);
            return clone;
        }

        /// <summary>
        /// Copies entry by entry, overwriting any key already present in the destination.
        /// </summary>
        private static void CopyDictionary<TKey>(IDictionary<TKey, bool> source, IDictionary<TKey, bool> destination)
        {
            foreach (KeyValuePair<TKey, bool> item in source)
                destination[item.Key] = item.Value;
        }
    }
}
