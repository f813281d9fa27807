/*
 * Applies document changes to the outliner tree row by row where it can, and otherwise hands off
 * to the full projection path. The state timer handler merges the pending state change and lets
 * the state synchronizer update the snapshot. It then reloads only the visible rows that were
 * touched, or queues a tree refresh. The tree timer handler clones and clears the pending
 * structure change. It first tries to append empty layers, then to re-read and re-project a small
 * set of dirty layers, and calls RefreshTreeSafely when either attempt returns false or throws.
 * Every tree write goes through RunProgrammaticTreeSelection, which opens a write generation on
 * the selection event gate and closes it two dispatcher turns later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;

namespace ObjectManager
{
    /// <summary>
    /// Implements a draggable panel that serves as the main object outliner panel
    /// </summary>
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel
    {
        /// <summary>
        /// Stopping the timer first makes each arming fire this handler once. On the early return
        /// the pending state change is not cleared, so it stays in the accumulator. That includes
        /// the case where a structure refresh is already queued.
        /// </summary>
        private void OnStateRefreshTimerElapsed(object sender, EventArgs e)
        {
            _stateRefreshTimer.Stop();
            if (_treeRefreshQueued ||
                _pendingStateChange.IsEmpty ||
                _isClosing ||
                !_isPanelVisible ||
                !IsDocumentReady(_documentSerialNumber))
            {
                return;
            }

            // The pending change is copied into a fresh instance before ClearPendingStateRefresh
            // empties the shared accumulator. Reversing these two steps would drop the change. The
            // request count is floored at 1 so the metrics never record zero requests.
            var change = new Outliner.OutlinerStateChange();
            change.Merge(_pendingStateChange);
            var requestCount = Math.Max(1, _stateRefreshRequestCount);
            ClearPendingStateRefresh();

            // The pending state is already cleared at this point. If the document, model or
            // snapshot is missing, the queued tree refresh is what brings the view up to date.
            var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (doc == null || _documentModel == null || _snapshot == null)
            {
                QueueTreeRefresh();
                return;
            }

            var metrics = new Outliner.OutlinerRefreshMetrics("state", requestCount, 50L)
            {
                ObjectCount = _largeDocumentObjectCount,
                Deferred = _largeDocumentDeferred
            };
            PopulateRefreshMetricCounts(metrics, _documentModel);
            metrics.ProjectedRowCount = _snapshot.Items.Count;
            try
            {
                // The synchronizer fills this set with the rows it changed. Those rows are later
                // the only candidates for a reload.
                var refreshedItems = new HashSet<TreeGridItem>();
                // Measure returns the delegate's result, so false here means the synchronizer
                // could not apply the change to the snapshot. The panel then queues a tree refresh
                // instead of reloading rows.
                if (!metrics.Measure(
                    Outliner.OutlinerRefreshStage.Maintenance,
                    () => Outliner.OutlinerStateSynchronizer.Refresh(
                        doc,
                        _documentModel,
                        _snapshot,
                        _icons,
                        _isolateState,
                        change,
                        _largeDocumentDeferred,
                        refreshedItems)))
                {
                    QueueTreeRefresh();
                    return;
                }

                // Filtered and compact-history modes intentionally retain the
                // established full-projection behavior.
                if (RequiresFilterProjection(change) ||
                    (_viewState.CompactHistory &&
                        change.FavoritesChanged &&
                        change.ObjectIds.Count > 0))
                {
                    // The same metrics object is passed on, so the projection's timing is reported
                    // once, by the finally block below.
                    RefreshProjection(metrics);
                    return;
                }

                // Only rows the synchronizer touched are reloaded. Selection is then
                // resynchronized only when layer state, isolate state or object ids changed, so a
                // change carrying none of these skips that pass.
                metrics.Measure(
                    Outliner.OutlinerRefreshStage.DataStore,
                    () => ReloadStateItems(refreshedItems));
                if (change.LayerStateChanged ||
                    change.IsolateChanged ||
                    change.ObjectIds.Count > 0)
                {
                    SynchronizeSelectionFromDocument(metrics);
                }
                UpdateToolbarButtonState();
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns after a
                // failed synchronize or a projection refresh.
                metrics.ReportIfSlow();
            }
        }

        /// <summary>
        /// Rows are filtered against _visibleTreeItems after EnsureVisibleSelectionRows, so only
        /// rows currently in the visible set are reloaded. The false argument reloads each row
        /// without its children. Past BulkSelectionWriteThreshold a single ReloadData replaces the
        /// per-row reloads. With reconcileAfterCompletion false, no selection refresh is queued
        /// once the write completes.
        /// </summary>
        private void ReloadStateItems(ICollection<TreeGridItem> items)
        {
            if (items == null || items.Count == 0)
            {
                return;
            }

            EnsureVisibleSelectionRows();
            var visibleItems = items.Where(_visibleTreeItems.Contains).ToList();
            if (visibleItems.Count == 0)
            {
                return;
            }

            RunProgrammaticTreeMutation(
                () =>
                {
                    if (visibleItems.Count > BulkSelectionWriteThreshold)
                    {
                        _tree.ReloadData();
                        return;
                    }

                    foreach (var item in visibleItems)
                    {
                        _tree.ReloadItem(item, false);
                    }
                },
                reconcileAfterCompletion: false);
        }

        /// <summary>
        /// The null-conditional calls let this run even when the timer or accumulator has not been
        /// created. Resetting the count means the next state refresh reports only the requests that
        /// arrive after this point.
        /// </summary>
        private void ClearPendingStateRefresh()
        {
            _stateRefreshTimer?.Stop();
            _pendingStateChange?.Clear();
            _stateRefreshRequestCount = 0;
        }

        /// <summary>
        /// Returns true when the structure change was applied to the model, snapshot and tree
        /// without a full projection. Otherwise fallbackReason carries a short tag that the caller
        /// passes to RefreshTreeSafely. The checks run in a fixed order: the empty-layer fast path,
        /// then eligibility of the change and view, then group and layer reads. Only after those
        /// does TryReplaceLayerObjects change the model.
        /// </summary>
        private bool TryApplyIncrementalStructureRefresh(
            Outliner.OutlinerStructureChange change,
            int requestCount,
            out string fallbackReason)
        {
            // The out parameter must be assigned on every path. The success paths leave it empty.
            fallbackReason = string.Empty;
            if (change == null || change.IsEmpty)
            {
                fallbackReason = "empty-change";
                return false;
            }

            // Adding an empty layer is represented as a layer-table event.
            // Keep this branch independent of the object-bearing path below:
            // its eligibility is tree/snapshot integrity, not object
            // enumeration cost. Do not require isolate setup or capture to be
            // complete merely to append an empty row.
            if (TryApplyIncrementalLayerAdditions(change, requestCount))
            {
                return true;
            }

            // This check follows the layer-addition attempt because that helper tests
            // RequiresFullRefresh itself.
            if (change.RequiresFullRefresh)
            {
                fallbackReason = "full-required";
                return false;
            }

            if (_documentModel == null || _snapshot == null)
            {
                fallbackReason = "missing-snapshot";
                return false;
            }

            // An active filter/search/pick target needs the established full
            // projection. A reveal request is a pending full discovery.
            if (_viewState.HasDiscoveryState || _viewState.HasReveal)
            {
                fallbackReason = "filtered-view";
                return false;
            }

            // Isolate display/layer membership has its own stable identities.
            // Capture completion deliberately remains the established full
            // refresh path.
            if (_isolateState.IsActive || _isolateState.IsCapturing)
            {
                fallbackReason = "isolate-active";
                return false;
            }

            // Group hierarchy, members, names, and layer color/state are
            // first-class dirty inputs in the add/modify/undelete path.
            const Outliner.OutlinerStructureChangeKind expected =
                Outliner.OutlinerStructureChangeKind.ObjectAdded |
                Outliner.OutlinerStructureChangeKind.ObjectDeleted |
                Outliner.OutlinerStructureChangeKind.ObjectUndeleted |
                Outliner.OutlinerStructureChangeKind.ObjectPurged |
                Outliner.OutlinerStructureChangeKind.ObjectReplaced |
                Outliner.OutlinerStructureChangeKind.ObjectAttributes |
                Outliner.OutlinerStructureChangeKind.GroupTable;
            // Any kind bit outside the expected mask sends the change to the full path. For
            // example, a LayerTable change that was not a pure layer addition keeps its LayerTable
            // bit, so the masked value is nonzero and the reason is "unsupported-change-kind".
            if ((change.Kinds & ~expected) != 0)
            {
                fallbackReason = "unsupported-change-kind";
                return false;
            }

            var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (doc == null)
            {
                fallbackReason = "missing-document";
                return false;
            }

            // From here on, every fallback also records its reason on the metrics, so a slow
            // report shows why the attempt gave up.
            var metrics = new Outliner.OutlinerRefreshMetrics("structure", Math.Max(1, requestCount), 50L)
            {
                ObjectCount = _largeDocumentObjectCount,
                Deferred = _largeDocumentDeferred,
                Cause = change.Cause,
                DirtyLayerCount = change.LayerIndices.Count,
                ChangedObjectCount = change.ObjectIds.Count
            };
            PopulateRefreshMetricCounts(metrics, _documentModel);
            try
            {
                // This is a private copy, so that group member layers can be added without
                // altering change.LayerIndices.
                var dirtyLayerIndices = new HashSet<int>(change.LayerIndices);

                IDictionary<int, Outliner.OutlinerGroupModel> groupReplacements = null;
                IDictionary<int, Outliner.OutlinerGroupModel> proposedGroupsByIndex = null;
                if (change.HasGroupImpact)
                {
                    // A deferred group mutation may not silently cross the
                    // large-document threshold by repairing unloaded layer
                    // members.
                    if (_largeDocumentDeferred)
                    {
                        fallbackReason = "group-impact-deferred";
                        metrics.FallbackReason = fallbackReason;
                        return false;
                    }
                    // Group impact is accepted only with between 1 and 512 dirty group indices.
                    // Zero and larger counts get different reasons.
                    if (change.GroupIndices.Count == 0 || change.GroupIndices.Count > 512)
                    {
                        fallbackReason = change.GroupIndices.Count == 0
                            ? "missing-dirty-groups"
                            : "too-many-dirty-groups";
                        metrics.FallbackReason = fallbackReason;
                        return false;
                    }

                    string groupFailure = null;
                    if (!metrics.Measure(
                        Outliner.OutlinerRefreshStage.Groups,
                        () => Outliner.OutlinerDocumentReader.TryReadGroups(
                            doc,
                            _documentModel,
                            change.GroupIndices,
                            out groupReplacements,
                            out groupFailure)))
                    {
                        fallbackReason = groupFailure ?? "group-capture-failed";
                        metrics.FallbackReason = fallbackReason;
                        return false;
                    }

                    // The current group map is copied and the replacements are laid over it, so
                    // the object reader sees the proposed groups while the model still holds the
                    // old ones. A null replacement means the group is gone and is removed from the
                    // copy. Both the old and the new members' layers become dirty. For example, if
                    // group 4 had members on layer 2 and now has them on layer 5, layers 2 and 5
                    // are both re-read.
                    proposedGroupsByIndex = _documentModel.GroupsByIndex.ToDictionary(
                        entry => entry.Key,
                        entry => entry.Value);
                    foreach (var replacement in groupReplacements)
                    {
                        if (_documentModel.GroupsByIndex.TryGetValue(
                            replacement.Key,
                            out var oldGroup))
                        {
                            AddMemberLayerIndices(
                                doc,
                                oldGroup.MemberIds,
                                dirtyLayerIndices);
                        }

                        if (replacement.Value == null)
                        {
                            proposedGroupsByIndex.Remove(replacement.Key);
                        }
                        else
                        {
                            proposedGroupsByIndex[replacement.Key] = replacement.Value;
                            AddMemberLayerIndices(
                                doc,
                                replacement.Value.MemberIds,
                                dirtyLayerIndices);
                        }
                    }
                }

                // A metadata-only group creation. A membership event always
                // merges old and proposed members into the read/replace set.
                if (dirtyLayerIndices.Count == 0)
                {
                    // A group change whose members touch no layers is reported as handled without
                    // reading or replacing any layer content.
                    if (change.HasGroupImpact)
                    {
                        return true;
                    }
                    fallbackReason = "no-dirty-layers";
                    metrics.FallbackReason = fallbackReason;
                    return false;
                }
                // At most 8 dirty layers are handled here. A ninth sends the change to the full
                // projection.
                if (dirtyLayerIndices.Count > 8)
                {
                    fallbackReason = "too-many-dirty-layers";
                    metrics.FallbackReason = fallbackReason;
                    return false;
                }

                // Each dirty layer must have a model entry, have its objects loaded and already
                // own a tree row. The first layer that fails any of these stops the attempt.
                var dirtyLayers = new List<Outliner.OutlinerLayerModel>();
                foreach (var layerIndex in dirtyLayerIndices)
                {
                    if (!_documentModel.LayersByIndex.TryGetValue(layerIndex, out var dirtyLayer))
                    {
                        fallbackReason = "missing-layer-model";
                        metrics.FallbackReason = fallbackReason;
                        return false;
                    }
                    if (!dirtyLayer.ObjectsLoaded)
                    {
                        fallbackReason = "unloaded-layer";
                        metrics.FallbackReason = fallbackReason;
                        return false;
                    }
                    // A new layer must materialize a real row before this
                    // incremental membership change can be accepted.
                    if (!_snapshot.LayerItems.ContainsKey(dirtyLayer.Id))
                    {
                        fallbackReason = "missing-layer-row";
                        metrics.FallbackReason = fallbackReason;
                        return false;
                    }
                    dirtyLayers.Add(dirtyLayer);
                }
                // This now reflects the merged set, including layers added through group
                // membership, rather than the change's own count.
                metrics.DirtyLayerCount = dirtyLayers.Count;

                // Any cached history record that names a changed id, as its own object, a parent
                // or a child, forces a full refresh. For example, if object A changed and the
                // record for B lists A as a parent, the attempt falls back.
                var changedIds = new HashSet<Guid>(change.ObjectIds);
                if (_historyCache.Values.Any(
                    history => changedIds.Contains(history.ObjectId) ||
                        history.ParentIds.Any(changedIds.Contains) ||
                        history.ChildIds.Any(changedIds.Contains)))
                {
                    fallbackReason = "history-dependency";
                    metrics.FallbackReason = fallbackReason;
                    return false;
                }

                // The reader re-reads every object on the dirty layers. It receives the proposed
                // group map, which is null when no group was affected.
                IDictionary<Guid, IList<Outliner.OutlinerObjectModel>> replacements = null;
                string captureFailure = null;
                if (!metrics.Measure(
                    Outliner.OutlinerRefreshStage.ObjectEnumeration,
                    () => Outliner.OutlinerDocumentReader.TryReadLayerObjects(
                        doc,
                        _documentModel,
                        dirtyLayerIndices,
                        _provisionalNames,
                        out replacements,
                        out captureFailure,
                        proposedGroupsByIndex)))
                {
                    fallbackReason = captureFailure ?? "layer-capture-failed";
                    metrics.FallbackReason = fallbackReason;
                    return false;
                }

                // This projects the object count after replacement: the model total, minus what
                // the dirty layers held before, plus what they hold now. For example, a total of
                // 1000 with 40 objects on the dirty layers, now 55, gives 1015. This is tested
                // against AutomaticObjectLoadLimit unless loading is already deferred or forced.
                var oldObjectCount = dirtyLayers.Sum(layer =>
                    _documentModel.ObjectsByLayerId.TryGetValue(
                        layer.Id,
                        out var old) ? old.Count : 0);
                var newObjectCount = replacements.Values.Sum(objects =>
                    objects != null ? objects.Count : 0);
                var resultingObjectCount =
                    _documentModel.Objects.Count - oldObjectCount + newObjectCount;

                // Crossing the automatic load threshold changes capture state
                // and must fall back before material work or model mutation.
                if (!_largeDocumentDeferred &&
                    !_forceFullObjectLoad &&
                    resultingObjectCount > AutomaticObjectLoadLimit)
                {
                    fallbackReason = "deferred-threshold-crossed";
                    metrics.FallbackReason = fallbackReason;
                    return false;
                }

                // The model swaps the layer objects and group replacements in one call. It reports
                // the ids that dropped out, and those ids are used below.
                ISet<Guid> removedObjectIds = null;
                string modelFailure = null;
                if (!metrics.Measure(
                    Outliner.OutlinerRefreshStage.Maintenance,
                    () => _documentModel.TryReplaceLayerObjects(
                        replacements,
                        out removedObjectIds,
                        out modelFailure,
                        groupReplacements)))
                {
                    fallbackReason = modelFailure ?? "model-update-failed";
                    metrics.FallbackReason = fallbackReason;
                    return false;
                }

                // Block definitions are read only for objects on the replaced layers. A null
                // object list counts as empty.
                _documentModel.MergeBlockDefinitions(
                    Outliner.OutlinerDocumentReader.ReadBlockDefinitions(
                        doc,
                        replacements.Values.SelectMany(
                            items => items ?? Array.Empty<Outliner.OutlinerObjectModel>())));

                // Provisional names of objects that no longer exist in the model are discarded.
                foreach (var objectId in removedObjectIds)
                {
                    _provisionalNames.Remove(objectId);
                }

                // Remove both tests and consumes the protected flag, so a protected history
                // snapshot survives one change and is written back into the model. For any other
                // changed id, its history is dropped from the cache, the resolved set and the
                // model, so it is captured again later.
                foreach (var objectId in changedIds)
                {
                    // A protected history snapshot is still current and
                    // should not be recaptured.
                    if (_protectedHistoryObjectIds.Remove(objectId))
                    {
                        if (_historyCache.TryGetValue(objectId, out var protectedHistory))
                        {
                            _documentModel.HistoryByObjectId[objectId] = protectedHistory;
                        }
                        continue;
                    }

                    _historyCache.Remove(objectId);
                    _resolvedHistoryObjectIds.Remove(objectId);
                    _documentModel.HistoryByObjectId.Remove(objectId);
                }

                // The stack plan is built only in compact-history mode, and it is built from the
                // already updated model.
                var historyStackPlan = _viewState.CompactHistory
                    ? Outliner.OutlinerHistoryStackPlanner.Create(_documentModel)
                    : null;
                // This stays null when no group order store exists. The projector receives it as
                // given.
                IDictionary<Outliner.OutlinerGroupSliceKey, int> groupOrders =
                    _groupOrderStore?.GetOrders(_documentSerialNumber);

                // LayersOnly mode needs only the layer's top-level object count. The other modes
                // project the layer's content, and object rows are included only in All mode. No
                // filter sets are passed, since filtered views were rejected above.
                var layerProjections = metrics.Measure(
                    Outliner.OutlinerRefreshStage.Projection,
                    () => dirtyLayers.ToDictionary(
                        layer => layer.Id,
                        layer => _viewState.DisplayMode == Outliner.OutlinerDisplayMode.LayersOnly
                            ? new Outliner.OutlinerLayerProjection { VisibleObjectCount = layer.TopLevelObjectCount }
                            : Outliner.OutlinerTreeProjector.ProjectLayerContent(
                                _documentModel,
                                layer,
                                _icons,
                                _groupExpansionState,
                                _historyExpansionState,
                                _isolateState,
                                includedObjectIds: null,
                                includedGroupIds: null,
                                temporaryExpandedGroupIds: null,
                                historyStackPlan: historyStackPlan,
                                includeObjectRows: _viewState.DisplayMode == Outliner.OutlinerDisplayMode.All,
                                groupOrders: groupOrders)));

                // The snapshot's group hierarchy is updated before any layer content is replaced.
                _snapshot.SetGroupHierarchy(_documentModel.GroupHierarchy);
                var replacedAllLayers = true;
                metrics.Measure(
                    Outliner.OutlinerRefreshStage.DataStore,
                    () =>
                    {
                        // _projectingTree is set only around the tree writes, and the finally
                        // block clears it even if a write throws.
                        _projectingTree = true;
                        try
                        {
                            RunProgrammaticTreeMutation(
                                () =>
                                {
                                    foreach (var layer in dirtyLayers)
                                    {
                                        // The first layer the snapshot rejects stops the loop and
                                        // clears the captured flag. Layers replaced before it stay
                                        // replaced. Passing true to ReloadItem reloads the layer
                                        // row together with its children.
                                        if (!_snapshot.ReplaceLayerContent(
                                            layer.Id,
                                            layerProjections[layer.Id]))
                                        {
                                            replacedAllLayers = false;
                                            return;
                                        }
                                        _tree.ReloadItem(_snapshot.LayerItems[layer.Id], true);
                                    }
                                },
                                reconcileAfterCompletion: false);
                        }
                        finally
                        {
                            _projectingTree = false;
                        }
                    });
                if (!replacedAllLayers)
                {
                    fallbackReason = "snapshot-update-failed";
                    metrics.FallbackReason = fallbackReason;
                    return false;
                }

                // In deferred mode the model does not hold every object, so the stored count is
                // adjusted by the delta and floored at 0. For example, 5000 - 40 + 55 gives 5015.
                // Otherwise the model's own count is used.
                if (_largeDocumentDeferred)
                {
                    _largeDocumentObjectCount = Math.Max(0,
                        _largeDocumentObjectCount - oldObjectCount + newObjectCount);
                }
                else
                {
                    _largeDocumentObjectCount = _documentModel.Objects.Count;
                }

                metrics.ObjectCount = _largeDocumentObjectCount;
                PopulateRefreshMetricCounts(metrics, _documentModel);
                metrics.ProjectedRowCount = _snapshot.Items.Count;
                // The visible-row cache is invalidated after the snapshot changes, so the
                // selection pass that follows works against the new rows.
                InvalidateVisibleSelectionRows();
                UpdateStatusText();
                SynchronizeSelectionFromDocument(metrics);
                BeginPendingLayerEdit();
                return true;
            }
            finally
            {
                metrics.ReportIfSlow();
            }
        }

        // Incrementally appends empty layers. It intentionally does not
        // touch objects or isolate capture state.
        private bool TryApplyIncrementalLayerAdditions(
            Outliner.OutlinerStructureChange change,
            int requestCount)
        {
            // Only a pure layer-table change qualifies: every dirty layer index is an added one,
            // no objects or groups are involved, and the view has no discovery, reveal or isolate
            // state. A false return carries no reason, and the caller goes on to its own checks.
            if (change == null ||
                change.RequiresFullRefresh ||
                change.Kinds != Outliner.OutlinerStructureChangeKind.LayerTable ||
                change.AddedLayerIndices.Count == 0 ||
                change.AddedLayerIndices.Count != change.LayerIndices.Count ||
                change.ObjectIds.Count > 0 ||
                change.GroupIndices.Count > 0 ||
                _documentModel == null ||
                _snapshot == null ||
                _viewState.HasDiscoveryState ||
                _viewState.HasReveal ||
                _isolateState.IsActive ||
                _isolateState.IsCapturing)
            {
                return false;
            }

            var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (doc == null)
            {
                return false;
            }

            var metrics = new Outliner.OutlinerRefreshMetrics("structure", Math.Max(1, requestCount), 50L)
            {
                ObjectCount = _largeDocumentObjectCount,
                Deferred = _largeDocumentDeferred,
                Cause = change.Cause,
                DirtyLayerCount = change.AddedLayerIndices.Count
            };
            try
            {
                var additions = metrics.Measure(
                    Outliner.OutlinerRefreshStage.Layers,
                    () => change.AddedLayerIndices
                        .Select(index => Outliner.OutlinerDocumentReader.ReadLayer(doc, index))
                        .Where(layer => layer != null)
                        .ToList());
                // If any added index cannot be read, none of the layers are added.
                if (additions.Count != change.AddedLayerIndices.Count)
                {
                    return false;
                }

                // Order added layers so that each parent precedes its children.
                var orderedAdditions = new List<Outliner.OutlinerLayerModel>();
                // Each round takes the layers whose parent is the root, already in the model, or
                // already ordered. For example, a new layer C under a new layer B under an
                // existing layer A gives B in the first round and C in the second. A round that
                // takes nothing means some parent is found nowhere, and the attempt stops.
                var remaining = additions.ToList();
                while (remaining.Count > 0)
                {
                    var round = remaining.Where(layer =>
                        layer.ParentId == Guid.Empty ||
                        _documentModel.LayersById.ContainsKey(layer.ParentId) ||
                        orderedAdditions.Any(parent => parent.Id == layer.ParentId)).ToList();
                    if (round.Count == 0)
                    {
                        metrics.FallbackReason = "missing-parent-layer";
                        return false;
                    }
                    orderedAdditions.AddRange(round);
                    foreach (var layer in round)
                    {
                        remaining.Remove(layer);
                    }
                }

                var addedRows = new List<Tuple<Outliner.OutlinerLayerModel, TreeGridItem>>();
                foreach (var layer in orderedAdditions)
                {
                    // Each layer enters the model first and then gets its snapshot row. Parents
                    // are processed before children, so a child's parent is already present in
                    // both.
                    if (!_documentModel.TryAddLayer(layer, out var failure))
                    {
                        metrics.FallbackReason = failure;
                        return false;
                    }

                    var item = Outliner.OutlinerTreeProjector.CreateLayerItem(
                        layer,
                        _icons,
                        _layerExpansionState,
                        _isolateState,
                        false,
                        0);
                    if (!_snapshot.TryAddLayer(layer, item))
                    {
                        metrics.FallbackReason = "snapshot-layer-add-failed";
                        return false;
                    }
                    addedRows.Add(Tuple.Create(layer, item));
                }

                // A new root-level layer needs a full ReloadData. For each distinct existing
                // parent, the parent row is reloaded with its children once, so two new layers
                // under one parent cause a single ReloadItem.
                metrics.Measure(
                    Outliner.OutlinerRefreshStage.DataStore,
                    () => RunProgrammaticTreeMutation(
                        () =>
                        {
                            if (addedRows.Any(pair => pair.Item1.ParentId == Guid.Empty))
                            {
                                _tree.ReloadData();
                            }
                            foreach (var parentId in addedRows
                                .Select(pair => pair.Item1.ParentId)
                                .Where(id => id != Guid.Empty)
                                .Distinct())
                            {
                                if (_snapshot.LayerItems.TryGetValue(parentId, out var parent))
                                {
                                    _tree.ReloadItem(parent, true);
                                }
                            }
                        },
                        reconcileAfterCompletion: false));

                PopulateRefreshMetricCounts(metrics, _documentModel);
                metrics.ProjectedRowCount = _snapshot.Items.Count;
                InvalidateVisibleSelectionRows();
                UpdateStatusText();
                SynchronizeSelectionFromDocument(metrics);
                BeginPendingLayerEdit();
                UpdateToolbarButtonState();
                return true;
            }
            finally
            {
                metrics.ReportIfSlow();
            }
        }

        /// <summary>
        /// For each member, this adds the layer recorded in the model and the layer the live
        /// document object is on now. An object that moved therefore marks both its old and its new
        /// layer. A null member list adds nothing, and deleted document objects contribute no
        /// layer.
        /// </summary>
        private void AddMemberLayerIndices(
            RhinoDoc doc,
            IEnumerable<Guid> memberIds,
            ISet<int> layerIndices)
        {
            if (layerIndices == null)
            {
                return;
            }

            foreach (var memberId in memberIds ?? Enumerable.Empty<Guid>())
            {
                if (_documentModel != null &&
                    _documentModel.ObjectsById.TryGetValue(memberId, out var member))
                {
                    layerIndices.Add(member.LayerIndex);
                }

                var rhinoMember = doc?.Objects.FindId(memberId);
                if (rhinoMember != null && !rhinoMember.IsDeleted)
                {
                    layerIndices.Add(rhinoMember.Attributes.LayerIndex);
                }
            }
        }

        /// <summary>
        /// The change is cloned, and the accumulator, count and queued flag are reset before the
        /// attempt. The incremental and fallback paths both work from this snapshot of the change.
        /// </summary>
        private void OnTreeRefreshTimerElapsed(object sender, EventArgs e)
        {
            _treeRefreshTimer.Stop();
            if (!_treeRefreshQueued ||
                _isClosing ||
                !_isPanelVisible ||
                !IsDocumentReady(_documentSerialNumber))
            {
                return;
            }

            var change = _pendingStructureChange.Clone();
            var requestCount = Math.Max(1, _treeRefreshRequestCount);
            _pendingStructureChange.Clear();
            _treeRefreshRequestCount = 0;
            _treeRefreshQueued = false;

            // Any failure of the incremental path falls back to the
            // established full projection.
            string fallbackReason;
            // The out parameter is not definitely assigned if the call throws, so the catch block
            // sets the reason. The exception is logged to the command line and the full refresh
            // still runs.
            try
            {
                if (TryApplyIncrementalStructureRefresh(change, requestCount, out fallbackReason))
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                fallbackReason = "incremental-exception";
                RhinoApp.WriteLine("Object Outliner incremental refresh fell back to full refresh:");
                RhinoApp.WriteLine(exception.ToString());
            }

            // This is reached when the incremental path returns false or throws, and the reason is
            // passed along.
            RefreshTreeSafely(change, requestCount, fallbackReason);
        }

        /// <summary>
        /// At most one selection refresh is pending at a time. The callback clears the flag before
        /// anything else, so a new request can queue. It skips the work if the generation moved on
        /// after queuing, a reveal started, or a tree refresh is queued.
        /// </summary>
        private void QueueSelectionRefresh()
        {
            if (_selectionRefreshQueued || _isClosing || _revealInProgress)
            {
                return;
            }

            var generation = _selectionRefreshGeneration;
            _selectionRefreshQueued = true;
            Application.Instance.AsyncInvoke(() =>
            {
                _selectionRefreshQueued = false;
                if (!_isClosing &&
                    !_revealInProgress &&
                    generation == _selectionRefreshGeneration &&
                    !_treeRefreshQueued)
                {
                    SynchronizeSelectionFromDocument(null);
                }
            });
        }

        // Runs a tree mutation and lets its asynchronous completion fence
        // perform at most one selection reconciliation.
        private void RunProgrammaticTreeMutation(
            Action update,
            bool reconcileAfterCompletion = true)
        {
            // Mutations reconcile selection by default once their write completes. Callers that
            // resynchronize selection themselves pass false.
            RunProgrammaticTreeSelection(update, reconcileAfterCompletion);
        }

        /// <summary>
        /// Selection writes never queue a reconciliation when they complete.
        /// </summary>
        private void SetProgrammaticTreeSelection(Action update)
        {
            RunProgrammaticTreeSelection(
                update,
                reconcileAfterCompletion: false);
        }

        /// <summary>
        /// BeginTreeWrite returns the generation that the queued completion later presents to the
        /// gate. If the update throws, the write is cancelled and the exception rethrown, and no
        /// completion is queued.
        /// </summary>
        private void RunProgrammaticTreeSelection(
            Action update,
            bool reconcileAfterCompletion)
        {
            if (update == null)
            {
                return;
            }

            var generation = _selectionEventGate.BeginTreeWrite();
            try { update(); }
            catch
            {
                _selectionEventGate.CancelTreeWrite();
                throw;
            }

            // The second queued completion runs after any still-pending
            // selection event for this write.
            Application.Instance.AsyncInvoke(() =>
                Application.Instance.AsyncInvoke(() =>
                    CompleteProgrammaticTreeSelection(
                        generation,
                        reconcileAfterCompletion)));
        }

        /// <summary>
        /// CompleteTreeWrite rejects a generation that no longer matches, and nothing else then
        /// happens. For an accepted generation, toolbar state is refreshed, and the selection
        /// refresh is queued only when the write asked for reconciliation.
        /// </summary>
        private void CompleteProgrammaticTreeSelection(
            int generation,
            bool reconcileAfterCompletion)
        {
            if (_isClosing || !_selectionEventGate.CompleteTreeWrite(generation))
            {
                return;
            }

            UpdateToolbarButtonState();
            if (reconcileAfterCompletion)
            {
                QueueSelectionRefresh();
            }
        }

        private void CancelProgrammaticTreeSelection()
        {
            // This closes the open write on the gate. A completion still queued for it then
            // presents a generation the gate may reject.
            _selectionEventGate.CancelTreeWrite();
        }
    }
}
