/*
 * Updates the cached layer, object and group models from the live Rhino document for one change
 * set, then rewrites only the affected value slots of tree rows already held in the snapshot.
 * Refresh first updates models in a fixed order: group favorites, the current-layer flag,
 * inherited layer states, layer properties, then per-object flags. While doing so it collects the
 * ids of changed layers, objects and groups into sets. Only after every model update does it push
 * icons and values into rows, with groups last so their combined icons see final member states. A
 * false result means the model and document disagree in a way this pass does not patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Outliner
{
    /// <summary>
    /// Brings existing tree rows in line with model changes without rebuilding the tree. The column
    /// constants are the row value slots the tree is built with.
    /// </summary>
    internal static class OutlinerStateSynchronizer
    {
        /// <summary>
        /// User-string key read from each object's attributes; FavoriteCodec turns the stored text
        /// into the favorite and can-edit flags.
        /// </summary>
        private const string FavoriteKey = "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite";

        /// <summary>
        /// Each column maps to a fixed value slot of the tree rows. The visibility, lock and
        /// favorite slots are shared by layer, object and group rows, so each Apply method writes
        /// the same slot for a different row kind.
        /// </summary>
        private const int ColumnType = OutlinerValueIndex.Icon;
        private const int ColumnCurrentLayer = OutlinerValueIndex.Current;
        private const int ColumnVisibility = OutlinerValueIndex.Visibility;
        private const int ColumnLock = OutlinerValueIndex.Lock;
        private const int ColumnLayerColor = OutlinerValueIndex.Color;
        private const int ColumnMaterial = OutlinerValueIndex.Material;
        private const int ColumnLinetype = OutlinerValueIndex.Linetype;
        private const int ColumnPlotColor = OutlinerValueIndex.PlotColor;
        private const int ColumnPlotWeight = OutlinerValueIndex.PlotWeight;
        private const int ColumnSectionStyle = OutlinerValueIndex.SectionStyle;
        private const int ColumnNewDetail = OutlinerValueIndex.NewDetailVisibility;
        private const int ColumnModelVisibility = OutlinerValueIndex.ModelVisibility;
        private const int ColumnUnavailable = OutlinerValueIndex.IsUnavailable;
        private const int ColumnFavorite = OutlinerValueIndex.Favorite;

        /// <summary>
        /// Returns true once every reachable row has been patched. allowMissingObjects only lets
        /// group and object ids that are absent from the model be skipped. isolateState and
        /// refreshedItems may be null. The same row can be appended to refreshedItems more than
        /// once, for example a layer in both the state and property sets.
        /// </summary>
        public static bool Refresh(RhinoDoc doc, OutlinerDocumentModel model, OutlinerSnapshot snapshot, OutlinerIconFactory icons, OutlinerIsolateState isolateState, OutlinerStateChange change, bool allowMissingObjects, ICollection<TreeGridItem> refreshedItems)
        {
            // isolateState and refreshedItems are left out of this check because every later use
            // of them is null-conditional.
            if (doc == null || model == null || snapshot == null || icons == null || change == null)
            {
                return false;
            }

            IDictionary<Guid, OutlinerLayerModel> layersById = model.LayersById;
            IDictionary<Guid, OutlinerObjectModel> objectsById = model.ObjectsById;
            // Sets deduplicate ids, so a row is written at most once per set even when several
            // steps mark it.
            HashSet<Guid> visualLayerIds = new HashSet<Guid>();
            HashSet<Guid> customizedLayerIds = new HashSet<Guid>();
            HashSet<Guid> visualObjectIds = new HashSet<Guid>();
            HashSet<Guid> changedGroupIds = new HashSet<Guid>();

            foreach (Guid groupId in change.GroupIds)
            {
                if (!model.GroupsById.TryGetValue(groupId, out OutlinerGroupModel groupModel))
                {
                    if (allowMissingObjects)
                    {
                        continue;
                    }

                    return false;
                }

                // Group favorites come from the plugin's store, keyed by the document's runtime
                // serial number and the group id; with no plugin or store the flag becomes false.
                groupModel.IsFavorite = ObjectManagerPlugin.Instance?.FavoriteStore?.IsFavorite(doc.RuntimeSerialNumber, groupId) ?? false;
                changedGroupIds.Add(groupId);
            }

            if (change.CurrentLayerChanged)
            {
                int currentIndex = doc.Layers.CurrentLayerIndex;
                // The filter limits the loop to layers flagged current plus the one at the new
                // index. For example, if current moves from index 2 to 5, layer 2 flips to false
                // and layer 5 to true, and both are marked.
                foreach (OutlinerLayerModel layer in model.Layers.Where(item => item.IsCurrent || item.Index == currentIndex))
                {
                    bool nextCurrent = layer.Index == currentIndex;
                    if (layer.IsCurrent != nextCurrent)
                    {
                        layer.IsCurrent = nextCurrent;
                        visualLayerIds.Add(layer.Id);
                    }
                }
            }

            // A state change with no layer ids does no work here; otherwise any failure while
            // resolving the layer tree aborts the refresh.
            if (change.LayerStateChanged && change.LayerIds.Count > 0 && !RefreshLayerStates(doc, model, layersById, change.LayerIds, visualLayerIds, visualObjectIds, changedGroupIds))
            {
                return false;
            }

            // Layer properties are re-read only for the listed ids; an empty list succeeds with
            // nothing marked.
            if (change.LayerPropertiesChanged && !RefreshLayerProperties(doc, model, change.LayerIds, customizedLayerIds))
            {
                return false;
            }

            foreach (Guid objectId in change.ObjectIds)
            {
                if (!objectsById.TryGetValue(objectId, out OutlinerObjectModel objectModel))
                {
                    if (allowMissingObjects)
                    {
                        continue;
                    }

                    return false;
                }

                // Unlike a model miss, an object gone from the document fails even when
                // allowMissingObjects is set.
                RhinoObject rhinoObject = doc.Objects.FindId(objectId);
                if (rhinoObject == null || rhinoObject.IsDeleted)
                {
                    return false;
                }

                // An object on a different layer belongs under another layer row, which patching
                // values in place cannot express.
                if (rhinoObject.Attributes.LayerIndex != objectModel.LayerIndex)
                {
                    return false;
                }

                FavoriteValue favorite = FavoriteCodec.Read(rhinoObject.Attributes.GetUserString(FavoriteKey));

                // When all five flags already match, the object is left unmarked and its rows
                // untouched.
                if (objectModel.IsHidden == rhinoObject.IsHidden
                    && objectModel.IsLocked == rhinoObject.IsLocked
                    && objectModel.IsReference == rhinoObject.IsReference
                    && objectModel.IsFavorite == favorite.IsFavorite
                    && objectModel.CanEditFavorite == (favorite.CanEdit && !rhinoObject.IsReference))
                {
                    continue;
                }

                objectModel.IsHidden = rhinoObject.IsHidden;
                objectModel.IsLocked = rhinoObject.IsLocked;
                objectModel.IsReference = rhinoObject.IsReference;
                objectModel.IsFavorite = favorite.IsFavorite;
                // Reference objects can never have their favorite edited, whatever the stored
                // value says.
                objectModel.CanEditFavorite = favorite.CanEdit && !rhinoObject.IsReference;

                visualObjectIds.Add(objectId);
                // Group rows summarize their members, so each group of a changed object must be
                // repainted too.
                changedGroupIds.UnionWith(objectModel.GroupIds);
            }

            // An isolate change can alter every layer and group icon, so all of them are
            // repainted. Objects are repainted only when listed in the change and present in the
            // model.
            if (change.IsolateChanged)
            {
                isolateState?.RebuildPresentation(model);
                visualLayerIds.UnionWith(model.Layers.Select(item => item.Id));
                visualObjectIds.UnionWith(change.ObjectIds.Where(objectsById.ContainsKey));
                changedGroupIds.UnionWith(model.Groups.Select(item => item.Id));
            }

            foreach (Guid layerId in visualLayerIds)
            {
                // Layers without a row in the snapshot have nothing to patch.
                if (!snapshot.LayerItems.TryGetValue(layerId, out TreeGridItem item))
                {
                    continue;
                }

                ApplyLayerState(item, layersById[layerId], icons, isolateState);
                refreshedItems?.Add(item);
            }

            foreach (Guid layerId in customizedLayerIds)
            {
                if (!snapshot.LayerItems.TryGetValue(layerId, out TreeGridItem item))
                {
                    continue;
                }

                ApplyLayerProperties(item, layersById[layerId], icons);
                refreshedItems?.Add(item);
            }

            foreach (Guid objectId in visualObjectIds)
            {
                OutlinerObjectModel objectModel = objectsById[objectId];

                if (snapshot.ObjectItems.TryGetValue(objectId, out TreeGridItem item))
                {
                    // The canonical row gets the full set of object columns. Reference rows for
                    // the same object, looked up next, get only the type icon and unavailable
                    // flag.
                    ApplyObjectState(item, objectModel, icons, isolateState, true);
                    refreshedItems?.Add(item);
                }

                if (!snapshot.ObjectReferenceItems.TryGetValue(objectId, out IList<TreeGridItem> references))
                {
                    continue;
                }

                foreach (TreeGridItem reference in references)
                {
                    ApplyObjectState(reference, objectModel, icons, isolateState, false);
                    refreshedItems?.Add(reference);
                }
            }

            // Groups are applied last so their combined icons read the already updated member
            // models.
            foreach (Guid groupId in changedGroupIds)
            {
                ApplyGroupState(groupId, model, objectsById, snapshot, icons, isolateState, refreshedItems);
            }

            return true;
        }

        /// <summary>
        /// Each distinct id must exist in the model and match the document layer's index, parent
        /// and name exactly (ordinal compare). These fields are not rewritten here, so any mismatch
        /// returns false. Otherwise OutlinerDocumentReader copies the current properties into the
        /// model and the id is marked for repainting.
        /// </summary>
        private static bool RefreshLayerProperties(RhinoDoc doc, OutlinerDocumentModel model, IEnumerable<Guid> layerIds, ISet<Guid> changedLayerIds)
        {
            foreach (Guid layerId in layerIds.Distinct())
            {
                if (!model.LayersById.TryGetValue(layerId, out OutlinerLayerModel layerModel))
                {
                    return false;
                }

                Layer layer = doc.Layers.FindId(layerId);
                if (layer == null || layer.IsDeleted || layer.Index != layerModel.Index
                    || layer.ParentLayerId != layerModel.ParentId
                    || !string.Equals(layer.Name, layerModel.Name, StringComparison.Ordinal))
                {
                    return false;
                }

                OutlinerDocumentReader.ApplyLayerProperties(doc, layer, layerModel);
                changedLayerIds.Add(layerId);
            }

            return true;
        }

        // Resolves only layers reached by the change set, following Rhino's
        // effective-state rules for inherited visibility and locking.
        private static bool RefreshLayerStates(
            RhinoDoc doc,
            OutlinerDocumentModel model,
            IDictionary<Guid, OutlinerLayerModel> layersById,
            IEnumerable<Guid> requestedLayerIds,
            ISet<Guid> changedLayerIds,
            ISet<Guid> changedObjectIds,
            ISet<Guid> changedGroupIds)
        {
            // The set holds the requested layers plus all their descendants, since a child's
            // inherited state follows its parent.
            ISet<Guid> affectedIds = GetAffectedLayerIds(model, requestedLayerIds);
            if (affectedIds.Count == 0)
            {
                return true;
            }

            // Loads the document layer for each affected layer and every ancestor, because
            // GetLayerState reads parents up to the root. An ancestor missing from the model or
            // the document fails the refresh. The visited set stops a looping parent chain.
            Dictionary<Guid, Layer> layers = new Dictionary<Guid, Layer>();
            foreach (Guid layerId in affectedIds)
            {
                Guid id = layerId;
                HashSet<Guid> visited = new HashSet<Guid>();

                while (id != Guid.Empty && visited.Add(id))
                {
                    if (!layersById.TryGetValue(id, out OutlinerLayerModel layerModel))
                    {
                        return false;
                    }

                    if (!layers.ContainsKey(id))
                    {
                        Layer layer = doc.Layers.FindId(id);
                        if (layer == null || layer.IsDeleted)
                        {
                            return false;
                        }

                        layers[id] = layer;
                    }

                    id = layerModel.ParentId;
                }
            }

            // States are memoized, so shared ancestors are computed once per refresh.
            Dictionary<Guid, LayerState> layerStates = new Dictionary<Guid, LayerState>();
            foreach (Guid layerId in affectedIds)
            {
                GetLayerState(layers[layerId], layers, layerStates, new HashSet<Guid>());
            }

            foreach (Guid layerId in affectedIds)
            {
                OutlinerLayerModel layer = layersById[layerId];
                LayerState state = layerStates[layer.Id];
                // The current flag is refreshed alongside the state, so a layer whose only change
                // is becoming current is still marked.
                bool isCurrent = layer.Index == doc.Layers.CurrentLayerIndex;

                if (layer.OwnVisible != state.OwnVisible
                    || layer.OwnLocked != state.OwnLocked
                    || layer.InheritedHidden != state.InheritedHidden
                    || layer.InheritedLocked != state.InheritedLocked
                    || layer.IsCurrent != isCurrent)
                {
                    layer.OwnVisible = state.OwnVisible;
                    layer.OwnLocked = state.OwnLocked;
                    layer.InheritedHidden = state.InheritedHidden;
                    layer.InheritedLocked = state.InheritedLocked;
                    layer.IsCurrent = isCurrent;
                    changedLayerIds.Add(layer.Id);
                }
            }

            // Objects take their inherited flags from their layer's effective state. For example,
            // a parent hidden and a child visible gives the child InheritedHidden true and
            // EffectiveVisible false, so objects on the child get InheritedHidden true.
            foreach (Guid layerId in affectedIds)
            {
                if (!layerStates.TryGetValue(layerId, out LayerState state))
                {
                    return false;
                }

                if (!model.ObjectsByLayerId.TryGetValue(layerId, out IList<OutlinerObjectModel> objects))
                {
                    continue;
                }

                bool inheritedHidden = !state.EffectiveVisible;
                bool inheritedLocked = state.EffectiveLocked;
                foreach (OutlinerObjectModel objectModel in objects)
                {
                    if (objectModel.InheritedHidden == inheritedHidden
                        && objectModel.InheritedLocked == inheritedLocked)
                    {
                        continue;
                    }

                    objectModel.InheritedHidden = inheritedHidden;
                    objectModel.InheritedLocked = inheritedLocked;
                    changedObjectIds.Add(objectModel.Id);
                    // Each group of a changed object is marked so its summary icons follow.
                    changedGroupIds.UnionWith(objectModel.GroupIds);
                }
            }

            return true;
        }

        /// <summary>
        /// Walks down ChildLayerIdsByParentId breadth-first from the requested ids, dropping
        /// Guid.Empty and ids absent from the model. affectedIds.Add doubles as the visited check.
        /// Example: requesting A, whose children are B and C, with D under B, yields {A, B, C, D}.
        /// </summary>
        private static ISet<Guid> GetAffectedLayerIds(OutlinerDocumentModel model, IEnumerable<Guid> requestedLayerIds)
        {
            HashSet<Guid> affectedIds = new HashSet<Guid>();
            Queue<Guid> pending = new Queue<Guid>((requestedLayerIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));

            while (pending.Count > 0)
            {
                Guid layerId = pending.Dequeue();
                if (!model.LayersById.ContainsKey(layerId) || !affectedIds.Add(layerId))
                {
                    continue;
                }

                if (!model.ChildLayerIdsByParentId.TryGetValue(layerId, out IList<Guid> childIds))
                {
                    continue;
                }

                foreach (Guid childId in childIds)
                {
                    pending.Enqueue(childId);
                }
            }

            return affectedIds;
        }

        /// <summary>
        /// Resolves the parent's state first, recursively and memoized in states. A parent absent
        /// from layersById, or a layer already on the visiting path, is treated as a root with no
        /// inherited state. When a parent hides or locks the layer, IsVisible and IsLocked no
        /// longer give the layer's own setting, so the persistent visibility and locking values are
        /// read instead.
        /// </summary>
        private static LayerState GetLayerState(Layer layer, IDictionary<Guid, Layer> layersById, IDictionary<Guid, LayerState> states, ISet<Guid> visiting)
        {
            if (states.TryGetValue(layer.Id, out LayerState cached))
            {
                return cached;
            }

            LayerState parentState = null;
            if (layer.ParentLayerId != Guid.Empty && visiting.Add(layer.Id) && layersById.TryGetValue(layer.ParentLayerId, out Layer parent))
            {
                parentState = GetLayerState(parent, layersById, states, visiting);
                visiting.Remove(layer.Id);
            }

            bool inheritedHidden = parentState != null && !parentState.EffectiveVisible;
            bool inheritedLocked = parentState != null && parentState.EffectiveLocked;
            LayerState state = new LayerState(
                inheritedHidden ? layer.PersistentVisibility : layer.IsVisible,
                inheritedLocked ? layer.GetPersistentLocking() : layer.IsLocked,
                inheritedHidden,
                inheritedLocked);

            states[layer.Id] = state;
            return state;
        }

        /// <summary>
        /// Immutable per-layer result. Example: OwnVisible true with InheritedHidden true gives
        /// EffectiveVisible false. OwnLocked false with InheritedLocked true gives EffectiveLocked
        /// true.
        /// </summary>
        private sealed class LayerState
        {
            public LayerState(bool ownVisible, bool ownLocked, bool inheritedHidden, bool inheritedLocked)
            {
                OwnVisible = ownVisible;
                OwnLocked = ownLocked;
                InheritedHidden = inheritedHidden;
                InheritedLocked = inheritedLocked;
            }

            public bool OwnVisible { get; }

            public bool OwnLocked { get; }

            public bool InheritedHidden { get; }

            public bool InheritedLocked { get; }

            public bool EffectiveVisible => OwnVisible && !InheritedHidden;

            public bool EffectiveLocked => OwnLocked || InheritedLocked;
        }

        /// <summary>
        /// Writes only the state-dependent columns; a null current-layer value clears the icon from
        /// non-current rows.
        /// </summary>
        private static void ApplyLayerState(TreeGridItem item, OutlinerLayerModel layer, OutlinerIconFactory icons, OutlinerIsolateState isolateState)
        {
            item.SetValue(ColumnCurrentLayer, layer.IsCurrent ? icons.GetCurrentLayerIcon() : null);
            item.SetValue(ColumnVisibility, OutlinerTreeProjector.GetLayerVisibilityIcon(layer, icons, isolateState));
            item.SetValue(ColumnLock, OutlinerTreeProjector.GetLayerLockIcon(layer, icons, isolateState));
            item.SetValue(ColumnUnavailable, layer.IsUnavailable);
            // The model-visibility icon is dimmed by the layer's own or a parent's hidden state,
            // so it follows a state change too.
            item.SetValue(ColumnModelVisibility, icons.GetModelVisibilityIcon(layer.ModelVisible, !layer.OwnVisible || layer.InheritedHidden));
        }

        /// <summary>
        /// canonical marks the object's own row; reference rows skip the favorite, visibility and
        /// lock columns.
        /// </summary>
        private static void ApplyObjectState(TreeGridItem item, OutlinerObjectModel objectModel, OutlinerIconFactory icons, OutlinerIsolateState isolateState, bool canonical)
        {
            item.SetValue(ColumnType, icons.GetObjectIcon(objectModel.IconKind, objectModel.IsUnavailable));
            if (canonical)
            {
                item.SetValue(ColumnFavorite, icons.GetFavoriteIcon(objectModel.IsFavorite, !objectModel.CanEditFavorite));
                item.SetValue(ColumnVisibility, OutlinerTreeProjector.GetObjectVisibilityIcon(objectModel, icons, isolateState));
                item.SetValue(ColumnLock, OutlinerTreeProjector.GetObjectLockIcon(objectModel, icons, isolateState));
            }

            item.SetValue(ColumnUnavailable, objectModel.IsUnavailable);
        }

        /// <summary>
        /// Writes the property columns. Section style shows only a Custom or Default label, and the
        /// model-visibility icon is recomputed here as well as in ApplyLayerState.
        /// </summary>
        private static void ApplyLayerProperties(TreeGridItem item, OutlinerLayerModel layer, OutlinerIconFactory icons)
        {
            item.SetValue(ColumnLayerColor, icons.GetColorSwatch(layer.Color));
            item.SetValue(ColumnFavorite, icons.GetFavoriteIcon(layer.IsFavorite, !layer.CanEditFavorite));
            item.SetValue(ColumnMaterial, icons.GetMaterialSwatch(layer.HasMaterial));
            item.SetValue(ColumnLinetype, layer.LinetypeName);
            item.SetValue(ColumnPlotColor, icons.GetColorSwatch(layer.PlotColor));
            item.SetValue(ColumnPlotWeight, layer.PlotWeightName);
            item.SetValue(ColumnSectionStyle, layer.HasCustomSectionStyle ? OutlinerStrings.Custom : OutlinerStrings.Default);
            item.SetValue(ColumnNewDetail, icons.GetNewDetailVisibilityIcon(layer.NewDetailVisible));
            item.SetValue(ColumnModelVisibility, icons.GetModelVisibilityIcon(layer.ModelVisible, !layer.OwnVisible || layer.InheritedHidden));
        }

        /// <summary>
        /// Resolves members through the model, dropping ids it lacks. The visibility and lock icons
        /// are computed once and shared by every slice row of the group. A group missing from the
        /// model or without slice rows leaves nothing written.
        /// </summary>
        private static void ApplyGroupState(Guid groupId, OutlinerDocumentModel model, IDictionary<Guid, OutlinerObjectModel> objectsById, OutlinerSnapshot snapshot, OutlinerIconFactory icons, OutlinerIsolateState isolateState, ICollection<TreeGridItem> refreshedItems)
        {
            if (!model.GroupsById.TryGetValue(groupId, out OutlinerGroupModel groupModel))
            {
                return;
            }

            List<OutlinerObjectModel> members = groupModel.MemberIds
                .Where(objectsById.ContainsKey)
                .Select(id => objectsById[id])
                .ToList();

            Eto.Drawing.Image visibility = OutlinerTreeProjector.GetGroupVisibilityIcon(members, icons, isolateState, groupId);
            Eto.Drawing.Image locked = OutlinerTreeProjector.GetGroupLockIcon(members, icons, isolateState, groupId);

            if (!snapshot.GroupSliceItemsByGroupId.TryGetValue(groupId, out IList<TreeGridItem> slices))
            {
                return;
            }

            foreach (TreeGridItem item in slices)
            {
                item.SetValue(ColumnFavorite, icons.GetFavoriteIcon(groupModel.IsFavorite, !groupModel.CanEditFavorite));
                item.SetValue(ColumnVisibility, visibility);
                item.SetValue(ColumnLock, locked);
                refreshedItems?.Add(item);
            }
        }
    }
}
