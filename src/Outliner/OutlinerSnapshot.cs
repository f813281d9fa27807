/*
 * Indexes an outliner tree of Eto TreeGridItems so that callers can find a layer, object, group
 * slice or object-reference row by id without walking the tree. The constructor walks the roots
 * once into Items and derives the grouped lookups from those rows. After that, the tree is edited
 * through ReplaceLayerContent, TryAddLayer and the register and unregister methods, which keep
 * every dictionary and Items in step with the rows attached to the tree. OutlinerLayerProjection
 * carries newly built rows for one layer, and ReplaceLayerContent splices them in and re-indexes
 * them from their tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Forms;

namespace ObjectManager.Outliner
{
    /// <summary>
    /// Holds the rows built for one layer's content before they are spliced into a snapshot.
    /// ReplaceLayerContent reads only Roots and VisibleObjectCount, and rebuilds the snapshot's own
    /// indexes from the rows' tags.
    /// </summary>
    internal sealed class OutlinerLayerProjection
    {
        public OutlinerLayerProjection()
        {
            Roots = new TreeGridItemCollection();
            ObjectItems = new Dictionary<Guid, TreeGridItem>();
            GroupSliceItems = new Dictionary<OutlinerGroupSliceKey, TreeGridItem>();
        }

        public TreeGridItemCollection Roots { get; }

        public IDictionary<Guid, TreeGridItem> ObjectItems { get; }

        public IDictionary<OutlinerGroupSliceKey, TreeGridItem> GroupSliceItems { get; }

        /// <summary>
        /// Written into the layer row's count column and used to adjust the snapshot's ObjectCount
        /// by the difference from the old value.
        /// </summary>
        public int VisibleObjectCount { get; set; }
    }

    internal sealed class OutlinerSnapshot
    {
        private const int CountColumnIndex = OutlinerValueIndex.Count;

        public OutlinerSnapshot(
            TreeGridItemCollection roots,
            IDictionary<Guid, TreeGridItem> layerItems,
            IDictionary<Guid, TreeGridItem> objectItems,
            IDictionary<OutlinerGroupSliceKey, TreeGridItem> groupSliceItems,
            OutlinerGroupHierarchy groupHierarchy,
            int layerCount,
            int objectCount)
        {
            Roots = roots;
            LayerItems = layerItems;
            ObjectItems = objectItems;
            GroupSliceItems = groupSliceItems;
            // The lists are built with ToList and stored as IList, so RegisterItem and
            // UnregisterItem can later add and remove slices in place. Slices that share a group
            // id but have different owners land in one list.
            GroupSliceItemsByGroupId = groupSliceItems
                .GroupBy(entry => entry.Key.GroupId)
                .ToDictionary(
                    group => group.Key,
                    group => (IList<TreeGridItem>)group.Select(entry => entry.Value).ToList());
            GroupHierarchy = groupHierarchy;
            LayerCount = layerCount;
            ObjectCount = objectCount;
            // Items uses reference identity, so Contains answers whether this exact row object is
            // in the tree.
            Items = CollectItems(roots);
            // Reference rows are grouped by the referenced id because several rows can point at
            // one object. For example, two reference rows tagged with the same id give one key
            // with a two-item list.
            ObjectReferenceItems = Items
                .Select(item => new { Item = item, Node = item.Tag as OutlinerNodeReference })
                .Where(entry => entry.Node != null && entry.Node.IsObjectReference)
                .GroupBy(entry => entry.Node.Id)
                .ToDictionary(
                    group => group.Key,
                    group => (IList<TreeGridItem>)group.Select(entry => entry.Item).ToList());
        }

        public TreeGridItemCollection Roots { get; }

        public IDictionary<Guid, TreeGridItem> LayerItems { get; }

        public IDictionary<Guid, TreeGridItem> ObjectItems { get; }

        public IDictionary<OutlinerGroupSliceKey, TreeGridItem> GroupSliceItems { get; }

        public IDictionary<Guid, IList<TreeGridItem>> GroupSliceItemsByGroupId { get; }

        public OutlinerGroupHierarchy GroupHierarchy { get; private set; }

        public int LayerCount { get; private set; }

        public int ObjectCount { get; private set; }

        public ISet<TreeGridItem> Items { get; }

        public IDictionary<Guid, IList<TreeGridItem>> ObjectReferenceItems { get; }

        public bool Contains(TreeGridItem item) => item != null && Items.Contains(item);

        /// <summary>
        /// Indexes rows attached under parent after the snapshot was built. Only the descendants
        /// are indexed, not parent itself, and a null parent does nothing.
        /// </summary>
        public void RegisterDescendants(TreeGridItem parent)
        {
            if (parent == null)
                return;
            var destination = new HashSet<TreeGridItem>(new TreeGridItemReferenceComparer());
            AddItems(parent.Children, destination);
            foreach (var item in destination)
            {
                // Items already indexed are skipped so their entries are not duplicated. Objects,
                // group slices and references are indexed as RegisterItem does for new content.
                if (!Items.Contains(item))
                    RegisterItem(item);
            }
        }

        /// <summary>
        /// Removes every descendant of parent from all indexes but leaves the rows attached, and
        /// parent itself stays indexed. Each child's subtree is handled by UnregisterItem's
        /// recursion.
        /// </summary>
        public void UnregisterDescendants(TreeGridItem parent)
        {
            if (parent == null)
                return;
            foreach (var child in parent.Children.OfType<TreeGridItem>().ToList())
                UnregisterItem(child);
        }

        /// <summary>
        /// Swaps a layer row's own content for the projection's rows while keeping its sublayer
        /// rows. It returns false and changes nothing if the projection is null or the layer id is
        /// not indexed. Sublayers are detached and re-added after the new rows, so they always end
        /// up below the layer's content.
        /// </summary>
        public bool ReplaceLayerContent(Guid layerId, OutlinerLayerProjection projection)
        {
            if (projection == null || !LayerItems.TryGetValue(layerId, out var layerItem))
                return false;

            // Only the non-layer children are unregistered below, so these sublayer rows keep
            // their subtrees and their index entries.
            var retainedLayers = layerItem.Children
                .OfType<TreeGridItem>()
                .Where(item =>
                {
                    var node = item.Tag as OutlinerNodeReference;
                    return node != null && node.Kind == OutlinerNodeKind.Layer;
                })
                .ToList();

            // A missing or non-int count value is treated as zero, so a first replacement adds the
            // full new count.
            var previousCount = layerItem.Values[CountColumnIndex] is int count ? count : 0;
            foreach (var child in layerItem.Children.OfType<TreeGridItem>().Except(retainedLayers).ToList())
                UnregisterItem(child);
            layerItem.Children.Clear();

            foreach (var child in projection.Roots)
            {
                if (!(child is TreeGridItem item))
                    continue;
                layerItem.Children.Add(item);
                RegisterItem(item);
            }

            foreach (var child in retainedLayers)
                layerItem.Children.Add(child);

            // This overwrites the value that was read into previousCount. For example, a layer
            // that showed 5 and now shows 8 moves ObjectCount up by 3, and one that drops to 0
            // moves it down by 5.
            layerItem.SetValue(CountColumnIndex, projection.VisibleObjectCount);
            // The count is the number of objects in the whole tree, not in this layer, so only
            // this layer's change is applied to it; display modes without object rows count too.
            ObjectCount += projection.VisibleObjectCount - previousCount;
            return true;
        }

        /// <summary>
        /// Attaches a new layer row at the root or under its already-indexed parent, so parents
        /// must be added before their children. It returns false with no changes if either argument
        /// is null, the id is already known, or the parent id is not indexed. Only the layer row
        /// itself joins Items; any children it already has are not indexed here.
        /// </summary>
        public bool TryAddLayer(OutlinerLayerModel layer, TreeGridItem layerItem)
        {
            if (layer == null || layerItem == null || LayerItems.ContainsKey(layer.Id))
                return false;
            if (layer.ParentId == Guid.Empty)
            {
                Roots.Add(layerItem);
            }
            else if (LayerItems.TryGetValue(layer.ParentId, out var parent))
            {
                parent.Children.Add(layerItem);
            }
            else
            {
                return false;
            }
            LayerItems[layer.Id] = layerItem;
            Items.Add(layerItem);
            // LayerCount is taken from the index size instead of being incremented, so after this
            // call it equals the number of indexed layers.
            LayerCount = LayerItems.Count;
            return true;
        }

        /// <summary>
        /// A null hierarchy is ignored, and the previous one is kept.
        /// </summary>
        public void SetGroupHierarchy(OutlinerGroupHierarchy hierarchy)
        {
            if (hierarchy != null)
                GroupHierarchy = hierarchy;
        }

        /// <summary>
        /// Adds item and its subtree to the indexes. When Items.Add returns false, the row was
        /// already indexed and its children are not revisited. For object and slice rows, the
        /// latest registration takes the dictionary slot and replaces any earlier row with the same
        /// key.
        /// </summary>
        private void RegisterItem(TreeGridItem item)
        {
            if (item == null || !Items.Add(item))
                return;
            if (item.Tag is OutlinerNodeReference node)
            {
                if (node.Kind == OutlinerNodeKind.Object)
                {
                    ObjectItems[node.Id] = item;
                }
                else if (node.Kind == OutlinerNodeKind.GroupSlice)
                {
                    var key = new OutlinerGroupSliceKey(node.Id, node.OwnerId);
                    GroupSliceItems[key] = item;
                    if (!GroupSliceItemsByGroupId.TryGetValue(node.Id, out var slices))
                    {
                        slices = new List<TreeGridItem>();
                        GroupSliceItemsByGroupId[node.Id] = slices;
                    }
                    slices.Add(item);
                }
                else if (node.IsObjectReference)
                {
                    // Reference rows go into per-id lists so that several rows for the same object
                    // can coexist.
                    if (!ObjectReferenceItems.TryGetValue(node.Id, out var references))
                    {
                        references = new List<TreeGridItem>();
                        ObjectReferenceItems[node.Id] = references;
                    }
                    references.Add(item);
                }
            }
            foreach (var child in item.Children.OfType<TreeGridItem>())
                RegisterItem(child);
        }

        /// <summary>
        /// Removes item's descendants and then item itself from all indexes, without detaching
        /// anything from the tree. Object and slice entries are dropped only while they still point
        /// at this exact row, so a newer row registered under the same key survives. Emptied
        /// per-group and per-reference lists are removed, so a lookup miss means there are no rows.
        /// </summary>
        private void UnregisterItem(TreeGridItem item)
        {
            if (item == null)
                return;
            foreach (var child in item.Children.OfType<TreeGridItem>().ToList())
                UnregisterItem(child);
            if (item.Tag is OutlinerNodeReference node)
            {
                if (node.Kind == OutlinerNodeKind.Object && ObjectItems.TryGetValue(node.Id, out var objectItem) && objectItem == item)
                {
                    ObjectItems.Remove(node.Id);
                }
                else if (node.Kind == OutlinerNodeKind.GroupSlice)
                {
                    var key = new OutlinerGroupSliceKey(node.Id, node.OwnerId);
                    if (GroupSliceItems.TryGetValue(key, out var sliceItem) && sliceItem == item)
                        GroupSliceItems.Remove(key);
                    if (GroupSliceItemsByGroupId.TryGetValue(node.Id, out var slices))
                    {
                        slices.Remove(item);
                        if (slices.Count == 0)
                            GroupSliceItemsByGroupId.Remove(node.Id);
                    }
                }
                else if (node.IsObjectReference && ObjectReferenceItems.TryGetValue(node.Id, out var references))
                {
                    references.Remove(item);
                    if (references.Count == 0)
                        ObjectReferenceItems.Remove(node.Id);
                }
            }
            Items.Remove(item);
        }

        /// <summary>
        /// Gathers every row reachable from roots into a set that compares by reference identity.
        /// </summary>
        private static ISet<TreeGridItem> CollectItems(TreeGridItemCollection roots)
        {
            var items = new HashSet<TreeGridItem>(new TreeGridItemReferenceComparer());
            AddItems(roots, items);
            return items;
        }

        /// <summary>
        /// Walks the tree depth-first and skips entries that are not TreeGridItems. A row already
        /// in destination is not descended into again, so a row met twice is visited once.
        /// </summary>
        private static void AddItems(TreeGridItemCollection source, ISet<TreeGridItem> destination)
        {
            if (source == null)
                return;
            foreach (var child in source)
            {
                if (!(child is TreeGridItem item) || !destination.Add(item))
                    continue;
                AddItems(item.Children, destination);
            }
        }

        /// <summary>
        /// Compares rows by object identity and hashes them with RuntimeHelpers.GetHashCode, so any
        /// Equals or GetHashCode overrides on the item type do not affect set membership.
        /// </summary>
        private sealed class TreeGridItemReferenceComparer : IEqualityComparer<TreeGridItem>
        {
            public bool Equals(TreeGridItem first, TreeGridItem second) => ReferenceEquals(first, second);

            public int GetHashCode(TreeGridItem item) => item == null
                ? 0
                : RuntimeHelpers.GetHashCode(item);
        }
    }
}
