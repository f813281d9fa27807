/*
 * Collects what changed in the document into one event payload: change kinds OR-ed together, plus
 * sets of affected object ids, layer and group indices, and newly added layers. The builder
 * methods return the same instance so calls can be chained. Merge folds another change into this
 * one, so several notifications can be combined before one refresh. Negative indices and the empty
 * Guid are dropped on the way in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner
{
    internal sealed class OutlinerStructureChange : EventArgs
    {
        public OutlinerStructureChangeKind Kinds { get; private set; }

        public bool RequiresFullRefresh { get; private set; }

        public bool HasGroupImpact { get; private set; }

        /// <summary>
        /// Only the kinds and the three id and index sets are checked. RequiresFullRefresh or
        /// HasGroupImpact on their own, such as after MarkGroupImpact with no valid indices, leave
        /// the change counted as empty.
        /// </summary>
        public bool IsEmpty => Kinds == OutlinerStructureChangeKind.None &&
                               ObjectIds.Count == 0 &&
                               LayerIndices.Count == 0 &&
                               GroupIndices.Count == 0;

        /// <summary>
        /// Gives the combined kinds as text, or "unknown" when no kind was recorded.
        /// </summary>
        public string Cause => Kinds != OutlinerStructureChangeKind.None
            ? Kinds.ToString()
            : "unknown";

        public ISet<Guid> ObjectIds { get; } = new HashSet<Guid>();

        public ISet<int> LayerIndices { get; } = new HashSet<int>();

        public ISet<int> GroupIndices { get; } = new HashSet<int>();

        /// <summary>
        /// AddLayerAddition also writes each added index into LayerIndices, and Merge unions both
        /// sets, so this set stays a subset of LayerIndices.
        /// </summary>
        public ISet<int> AddedLayerIndices { get; } = new HashSet<int>();

        public OutlinerStructureChange AddObject(
            OutlinerStructureChangeKind kind,
            Guid objectId,
            IEnumerable<int> layerIndices,
            IEnumerable<int> groupIndices,
            bool groupImpact = false)
        {
            Kinds |= kind;
            if (objectId != Guid.Empty)
                ObjectIds.Add(objectId);
            LayerIndices.UnionWith((layerIndices ?? Enumerable.Empty<int>()).Where(index => index >= 0));
            GroupIndices.UnionWith((groupIndices ?? Enumerable.Empty<int>()).Where(index => index >= 0));
            HasGroupImpact |= groupImpact;
            return this;
        }

        /// <summary>
        /// Marks that incremental updates are not enough. The flag stays set until Clear, and Merge
        /// carries it over.
        /// </summary>
        public OutlinerStructureChange ForceFull(OutlinerStructureChangeKind kind)
        {
            Kinds |= kind;
            RequiresFullRefresh = true;
            return this;
        }

        public OutlinerStructureChange AddLayers(
            OutlinerStructureChangeKind kind,
            IEnumerable<int> layerIndices)
        {
            Kinds |= kind;
            LayerIndices.UnionWith((layerIndices ?? Enumerable.Empty<int>()).Where(index => index >= 0));
            return this;
        }

        public OutlinerStructureChange AddLayerAddition(int layerIndex)
        {
            Kinds |= OutlinerStructureChangeKind.LayerTable;
            if (layerIndex >= 0)
            {
                LayerIndices.Add(layerIndex);
                AddedLayerIndices.Add(layerIndex);
            }
            return this;
        }

        public OutlinerStructureChange MarkGroupImpact(IEnumerable<int> groupIndices)
        {
            HasGroupImpact = true;
            GroupIndices.UnionWith((groupIndices ?? Enumerable.Empty<int>()).Where(index => index >= 0));
            return this;
        }

        public void Merge(OutlinerStructureChange other)
        {
            if (other == null)
                return;
            Kinds |= other.Kinds;
            RequiresFullRefresh |= other.RequiresFullRefresh;
            HasGroupImpact |= other.HasGroupImpact;
            ObjectIds.UnionWith(other.ObjectIds);
            LayerIndices.UnionWith(other.LayerIndices);
            GroupIndices.UnionWith(other.GroupIndices);
            AddedLayerIndices.UnionWith(other.AddedLayerIndices);
        }

        /// <summary>
        /// Copies by merging into a fresh instance, so the clone gets its own sets and later edits
        /// to either one do not affect the other.
        /// </summary>
        public OutlinerStructureChange Clone()
        {
            var clone = new OutlinerStructureChange();
            clone.Merge(this);
            return clone;
        }

        public void Clear()
        {
            Kinds = OutlinerStructureChangeKind.None;
            RequiresFullRefresh = false;
            HasGroupImpact = false;
            ObjectIds.Clear();
            LayerIndices.Clear();
            GroupIndices.Clear();
            AddedLayerIndices.Clear();
        }

        /// <summary>
        /// Shorthand for a new change that is already marked for full refresh, with ExplicitFull as
        /// the default kind.
        /// </summary>
        public static OutlinerStructureChange Full(OutlinerStructureChangeKind kind = OutlinerStructureChangeKind.ExplicitFull)
            => new OutlinerStructureChange().ForceFull(kind);
    }
}
