/*
 * Keeps the outliner tree in step with the Rhino document. It moves dragged layers under a new
 * parent and reorders the layer table. It mirrors the document's object selection into tree row
 * selection and collapsed-ancestor markers. It also inspects construction history for a single
 * selected object on a deferred UI callback. SynchronizeSelectionFromDocument drives the selection
 * path: it reads the selection, requests refreshes for objects not yet modelled, queues history
 * inspection, works out the logical selection, updates marker items, then writes rows through
 * ApplyRenderedSelectionRows. The methods share _selectedObjectIds, the last rendered row set with
 * its validity flag, the marker item set, and history fields whose queued callbacks are voided by
 * bumping _historyInspectionGeneration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;

namespace ObjectManager
{
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel
    {
        /// <summary>
        /// Builds the wanted layer order in memory, then applies reparenting and sorting as one
        /// undoable ModifyDocument edit. Moving layers are taken out of their sibling lists,
        /// inserted as a block into the destination's list, and the whole tree is flattened
        /// depth-first into a permutation of layer indices. Returns false when no destination
        /// resolves, no dragged id is an active layer, or the reference layer is not found.
        /// </summary>
        private bool MoveDraggedLayers(RhinoDoc doc, OutlinerDropTarget target)
        {
            if (!TryGetLayerDropDestination(doc, target, out Guid parentId, out Guid beforeOrAfterLayerId))
                return false;

            // Taking moving ids from the sorted list keeps their current display order, not drag
            // order: dragging {C, A} with sorted order A, B, C gives movingIds [A, C].
            List<Layer> sortedLayers = GetSortedActiveLayers(doc);
            Dictionary<Guid, Layer> layersById = sortedLayers.ToDictionary(layer => layer.Id);
            var requestedIds = new HashSet<Guid>(_draggedNodeIds);
            List<Guid> movingIds = sortedLayers.Where(layer => requestedIds.Contains(layer.Id)).Select(layer => layer.Id).ToList();
            if (movingIds.Count == 0)
                return false;

            var movingSet = new HashSet<Guid>(movingIds);
            // Maps each parent id to its non-moving children in sorted order; top-level layers sit
            // under Guid.Empty, which the flatten below starts from.
            var siblingsByParent = new Dictionary<Guid, List<Guid>>();
            foreach (Layer layer in sortedLayers)
            {
                if (movingSet.Contains(layer.Id))
                    continue;

                if (!siblingsByParent.TryGetValue(layer.ParentLayerId, out List<Guid> siblings))
                {
                    siblings = new List<Guid>();
                    siblingsByParent[layer.ParentLayerId] = siblings;
                }
                siblings.Add(layer.Id);
            }

            // The destination may have no non-moving children yet, for example when dropping into
            // an empty layer or when all its children are moving.
            if (!siblingsByParent.TryGetValue(parentId, out List<Guid> destinationSiblings))
            {
                destinationSiblings = new List<Guid>();
                siblingsByParent[parentId] = destinationSiblings;
            }

            // With no reference layer the block goes at the end. With destination siblings [B, D]
            // and reference D, After gives index 2 and [B, D, A, C]; Before gives index 1 and [B,
            // A, C, D].
            int insertionIndex = destinationSiblings.Count;
            if (beforeOrAfterLayerId != Guid.Empty)
            {
                insertionIndex = destinationSiblings.IndexOf(beforeOrAfterLayerId);
                // The reference is searched only among non-moving siblings, so a reference that is
                // itself being dragged ends the move here.
                if (insertionIndex < 0)
                    return false;

                if (target.Placement == OutlinerDropPlacement.After)
                    insertionIndex++;
            }

            destinationSiblings.InsertRange(insertionIndex, movingIds);

            // Depth-first flatten: each layer is followed by its whole subtree, children in list
            // order; visited stops a layer from being emitted twice.
            List<Guid> flattenedIds = new List<Guid>();
            var visited = new HashSet<Guid>();
            Action<Guid> appendChildren = null;
            appendChildren = currentParentId =>
            {
                if (!siblingsByParent.TryGetValue(currentParentId, out List<Guid> children))
                    return;

                foreach (Guid childId in children)
                {
                    if (!visited.Add(childId))
                        continue;

                    flattenedIds.Add(childId);
                    appendChildren(childId);
                }
            };

            appendChildren(Guid.Empty);
            // Layers not reachable from the top level, such as those whose parent is not in the
            // active list, are appended afterwards in sorted order with their subtrees, so each
            // active layer still gets a position.
            foreach (Layer layer in sortedLayers)
            {
                if (!visited.Add(layer.Id))
                    continue;

                flattenedIds.Add(layer.Id);
                appendChildren(layer.Id);
            }

            // Turns the flattened ids into layer table indices, giving the permutation passed to
            // doc.Layers.Sort.
            List<int> desiredIndices = flattenedIds
                .Where(layersById.ContainsKey)
                .Select(layerId => layersById[layerId].Index)
                .ToList();
            // Kept so the edit can skip Sort when the order would not change.
            List<int> currentIndices = sortedLayers.Select(layer => layer.Index).ToList();

            return ModifyDocument(doc, OutlinerStrings.UndoMoveOrReorderLayers, () =>
            {
                bool changed = false;
                // Reparenting comes before sorting. Layers already under the destination are
                // skipped; a failed Modify ends the edit early, returning whether an earlier layer
                // changed, and the sort is then not applied.
                foreach (Guid movingId in movingIds)
                {
                    Layer modifiedLayer = doc.Layers.FindId(movingId);
                    if (modifiedLayer == null || modifiedLayer.ParentLayerId == parentId)
                        continue;

                    modifiedLayer.ParentLayerId = parentId;
                    if (!doc.Layers.Modify(modifiedLayer, movingId, true))
                        return changed;
                    changed = true;
                }

                // A pure reorder within the same parent reaches this point with no reparenting and
                // is detected only by the index comparison.
                if (!currentIndices.SequenceEqual(desiredIndices))
                {
                    doc.Layers.Sort(desiredIndices);
                    changed = true;
                }

                return changed;
            }, true);
        }

        /// <summary>
        /// Returns non-deleted layers in the table's sorted order, followed by any non-deleted
        /// layers that order omitted, in index order. seenIndices drops repeats, and out-of-range
        /// indices are skipped; if GetSorted returns null, the result is plain index order.
        /// </summary>
        private static List<Layer> GetSortedActiveLayers(RhinoDoc doc)
        {
            var result = new List<Layer>();
            var seenIndices = new HashSet<int>();

            int[] sortedIndices = doc.Layers.GetSorted();
            if (sortedIndices != null)
            {
                foreach (int layerIndex in sortedIndices)
                {
                    Layer layer = layerIndex >= 0 && layerIndex < doc.Layers.Count ? doc.Layers[layerIndex] : null;
                    if (layer != null && !layer.IsDeleted && seenIndices.Add(layerIndex))
                        result.Add(layer);
                }
            }

            for (int layerIndex = 0; layerIndex < doc.Layers.Count; layerIndex++)
            {
                Layer layer = doc.Layers[layerIndex];
                if (layer != null && !layer.IsDeleted && seenIndices.Add(layerIndex))
                    result.Add(layer);
            }

            return result;
        }

        /// <summary>
        /// When the caller passes no metrics, this method creates its own and reports them in the
        /// finally block; caller-supplied metrics are left for the caller to report.
        /// </summary>
        private void SynchronizeSelectionFromDocument(OutlinerRefreshMetrics metrics = null)
        {
            bool ownsMetrics = metrics == null;
            if (ownsMetrics)
            {
                metrics = new OutlinerRefreshMetrics("selection", 1, 50L)
                {
                    ObjectCount = _largeDocumentObjectCount,
                    Deferred = _largeDocumentDeferred
                };
                PopulateRefreshMetricCounts(metrics, _documentModel);
                metrics.ProjectedRowCount = _snapshot?.Items.Count ?? 0;
            }

            try
            {
                // The queued flag is reset before any early return, so a later selection event can
                // queue another pass.
                _selectionRefreshQueued = false;
                // While an expansion is pending, nothing is read or written in this pass.
                if (_selectionEventGate.ExpansionPending)
                    return;

                RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
                if (doc == null || _snapshot == null)
                    return;

                ISet<TreeGridItem> markerItems = null;
                HashSet<int> selectedRows = null;
                bool canRenderRows = true;
                metrics.Measure(OutlinerRefreshStage.Selection, () =>
                {
                    // The old set is copied before being replaced, so a changed selection can
                    // re-project the tree when the selected-only filter or a temporary filter
                    // reveal depends on it.
                    var previousSelectedObjectIds = new HashSet<Guid>(_selectedObjectIds);
                    _selectedObjectIds.Clear();
                    _selectedObjectIds.UnionWith(_selectionController.Read(doc));
                    bool selectionChanged = !previousSelectedObjectIds.SetEquals(_selectedObjectIds);
                    if (selectionChanged && _viewState.ContentFilter.SelectedObjectsOnly)
                        QueueFilteredSelectionProjection();
                    if (selectionChanged && _viewState.HasTemporaryFilterReveal)
                    {
                        _viewState.ClearTemporaryFilterReveal();
                        QueueFilteredSelectionProjection();
                    }
                    RequestRefreshForMissingSelection(doc);
                    QueueHistoryInspection(doc);

                    GetLogicalSelection(out HashSet<Guid> logicalGroupIds, out HashSet<Guid> logicalObjectIds);
                    markerItems = UpdateCollapsedSelectionIndicators(logicalGroupIds, logicalObjectIds);
                    // Row selection is not written while a name cell edit is active; marker items
                    // computed above are still refreshed after this lambda.
                    if (_nameCell != null && _nameCell.HasActiveEdit)
                    {
                        canRenderRows = false;
                        return;
                    }

                    // Rows come from three sources: visible objects, selected layers, and logical
                    // groups, where one group may own several rows. Ids with no visible row add
                    // nothing.
                    EnsureVisibleSelectionRows();
                    selectedRows = new HashSet<int>();
                    foreach (Guid objectId in _selectedObjectIds)
                    {
                        if (_visibleObjectRows.TryGetValue(objectId, out int row))
                            selectedRows.Add(row);
                    }

                    foreach (Guid layerId in _selectedLayerIds)
                    {
                        if (_visibleLayerRows.TryGetValue(layerId, out int row))
                            selectedRows.Add(row);
                    }

                    foreach (Guid groupId in logicalGroupIds)
                    {
                        if (!_visibleGroupRows.TryGetValue(groupId, out List<int> rows))
                            continue;

                        foreach (int row in rows)
                            selectedRows.Add(row);
                    }

                    UpdateHiddenSelectionState(doc);
                });
                UpdateStatusText();

                // Markers are refreshed even when row selection is skipped, so collapsed ancestors
                // stay correct during an edit.
                if (_nameCell != null && markerItems != null)
                {
                    metrics.Measure(OutlinerRefreshStage.CustomCells, () =>
                        _nameCell.RefreshItems(markerItems));
                }
                if (!canRenderRows || selectedRows == null)
                    return;

                metrics.RenderedSelectionRowCount = selectedRows.Count;
                // The rendered set is only a valid baseline after a first write; an identical set
                // means no tree call is needed.
                if (_renderedSelectedRowsValid && _renderedSelectedRows.SetEquals(selectedRows))
                {
                    metrics.SelectionWriteMode = "unchanged";
                    return;
                }

                metrics.Measure(OutlinerRefreshStage.SelectedRows, () =>
                {
                    ApplyRenderedSelectionRows(selectedRows, metrics);
                });
                // Recording the written set lets the next pass diff against it instead of reading
                // the tree.
                _renderedSelectedRows.Clear();
                _renderedSelectedRows.UnionWith(selectedRows);
                _renderedSelectedRowsValid = true;
            }
            finally
            {
                if (ownsMetrics)
                    metrics.ReportIfSlow();
            }
        }

        /// <summary>
        /// Writes row selection in one of three ways. Without a valid previous set, it replaces the
        /// whole selection. Otherwise it diffs: rendered {1, 2, 3} and desired {2, 3, 4} give
        /// unselect [1] and select [4], two changes. Changes at or above
        /// BulkSelectionWriteThreshold replace the whole selection; fewer are applied row by row. A
        /// null set counts as empty, and the event counter is reset so metrics count only events
        /// raised by this write.
        /// </summary>
        private void ApplyRenderedSelectionRows(ISet<int> selectedRows, OutlinerRefreshMetrics metrics)
        {
            ISet<int> desiredRows = selectedRows ?? new HashSet<int>();
            metrics.RenderedSelectionRowCount = desiredRows.Count;
            _programmaticSelectionEventCount = 0;

            if (!_renderedSelectedRowsValid)
            {
                metrics.SelectionRowsAdded = desiredRows.Count;
                metrics.SelectionWriteMode = "replace-initial";
                SetProgrammaticTreeSelection(() =>
                {
                    _tree.SelectedRows = desiredRows.OrderBy(row => row).ToList();
                });
                metrics.ProgrammaticSelectionEventCount = _programmaticSelectionEventCount;
                return;
            }

            List<int> rowsToUnselect = _renderedSelectedRows.Where(row => !desiredRows.Contains(row)).ToList();
            List<int> rowsToSelect = desiredRows.Where(row => !_renderedSelectedRows.Contains(row)).OrderBy(row => row).ToList();
            metrics.SelectionRowsAdded = rowsToSelect.Count;
            metrics.SelectionRowsRemoved = rowsToUnselect.Count;
            if (rowsToUnselect.Count == 0 && rowsToSelect.Count == 0)
            {
                metrics.SelectionWriteMode = "none";
                return;
            }

            if (rowsToUnselect.Count + rowsToSelect.Count >= BulkSelectionWriteThreshold)
            {
                metrics.SelectionWriteMode = "replace";
                SetProgrammaticTreeSelection(() =>
                {
                    _tree.SelectedRows = desiredRows.OrderBy(row => row).ToList();
                });
                metrics.ProgrammaticSelectionEventCount = _programmaticSelectionEventCount;
                return;
            }

            metrics.SelectionWriteMode = "delta";
            SetProgrammaticTreeSelection(() =>
            {
                foreach (int row in rowsToUnselect)
                    _tree.UnselectRow(row);
                foreach (int row in rowsToSelect)
                    _tree.SelectRow(row);
            });
            metrics.ProgrammaticSelectionEventCount = _programmaticSelectionEventCount;
        }

        /// <summary>
        /// The pending id is set to the single selected object, or Guid.Empty otherwise, even when
        /// no callback is queued, so an already queued callback reads the latest value. A callback
        /// is queued only for an unresolved object in a visible, open panel whose document holds
        /// history records, and at most one at a time.
        /// </summary>
        private void QueueHistoryInspection(RhinoDoc doc)
        {
            _pendingHistoryObjectId = _selectedObjectIds.Count == 1
                ? _selectedObjectIds.First()
                : Guid.Empty;
            if (_pendingHistoryObjectId == Guid.Empty ||
                _resolvedHistoryObjectIds.Contains(_pendingHistoryObjectId) ||
                doc == null ||
                doc.Objects.HistoryRecordCount <= 0 ||
                _historyInspectionQueued ||
                _isClosing ||
                !_isPanelVisible)
                return;

            _historyInspectionQueued = true;
            int generation = _historyInspectionGeneration;
            Application.Instance.AsyncInvoke(() => InspectPendingHistory(generation));
        }

        /// <summary>
        /// A generation mismatch means CancelHistoryInspection ran after queueing, so the callback
        /// does nothing. The remaining checks repeat the queue-time checks because the selection or
        /// model may have changed before this runs.
        /// </summary>
        private void InspectPendingHistory(int generation)
        {
            if (generation != _historyInspectionGeneration)
                return;
            _historyInspectionQueued = false;
            Guid objectId = _pendingHistoryObjectId;
            _pendingHistoryObjectId = Guid.Empty;
            if (objectId == Guid.Empty ||
                _isClosing ||
                !_isPanelVisible ||
                _documentModel == null ||
                _snapshot == null ||
                _selectedObjectIds.Count != 1 ||
                !_selectedObjectIds.Contains(objectId) ||
                _resolvedHistoryObjectIds.Contains(objectId) ||
                !_documentModel.ObjectsById.TryGetValue(objectId, out OutlinerObjectModel selectedObject))
                return;

            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (doc == null)
                return;
            var metrics = new OutlinerRefreshMetrics("history", 1, 50L)
            {
                ObjectCount = _largeDocumentObjectCount > 0 ? _largeDocumentObjectCount : _documentModel.Objects.Count,
                Deferred = _largeDocumentDeferred,
                ProjectedRowCount = _snapshot.Items.Count
            };
            PopulateRefreshMetricCounts(metrics, _documentModel);

            try
            {
                OutlinerHistoryModel history = null;
                int queryCount = 0;
                // When TryRead fails, the object is not marked resolved, so selecting it again
                // retries the read.
                bool inspected = metrics.Measure(OutlinerRefreshStage.History, () =>
                    OutlinerHistoryReader.TryRead(doc, objectId, out history, out queryCount));
                metrics.HistoryQueryCount = queryCount;
                if (!inspected)
                    return;

                _resolvedHistoryObjectIds.Add(objectId);
                // A null history means the object has no record; cached entries are dropped and
                // compact history mode rebuilds the projection.
                if (history == null)
                {
                    _historyCache.Remove(objectId);
                    _documentModel.HistoryByObjectId.Remove(objectId);
                    if (_viewState.CompactHistory)
                        RefreshProjection(metrics);
                    return;
                }

                _historyCache[objectId] = history;
                _documentModel.HistoryByObjectId[objectId] = history;
                // In a deferred large document, objects linked by history may sit on layers not
                // yet loaded; when a layer was added, a full tree refresh replaces the local
                // update.
                if (LoadDeferredHistoryTargets(doc, history))
                {
                    _status.Text = OutlinerStrings.LoadingHistoryObjects;
                    QueueTreeRefresh();
                    return;
                }
                if (_viewState.CompactHistory)
                {
                    RefreshProjection(metrics);
                    return;
                }

                // Otherwise only this object's subtree is rebuilt: descendants are unregistered,
                // relationships re-applied, descendants registered again, the visible row cache
                // invalidated, and the item reloaded.
                if (!_snapshot.ObjectItems.TryGetValue(objectId, out TreeGridItem objectItem))
                    return;
                _snapshot.UnregisterDescendants(objectItem);
                if (!OutlinerTreeProjector.ApplyObjectRelationships(objectItem, selectedObject, _documentModel, _icons, _historyExpansionState, null, false))
                    return;
                _snapshot.RegisterDescendants(objectItem);
                InvalidateVisibleSelectionRows();
                metrics.ProjectedRowCount = _snapshot.Items.Count;
                RunProgrammaticTreeMutation(() => _tree.ReloadItem(objectItem, true), true);
            }
            finally
            {
                metrics.ReportIfSlow();
            }
        }

        /// <summary>
        /// Only acts in deferred large-document mode. For each distinct history parent or child not
        /// yet in the model, it adds the layer index of the live document object to the loaded set;
        /// it returns true only if a new index was added.
        /// </summary>
        private bool LoadDeferredHistoryTargets(RhinoDoc doc, OutlinerHistoryModel history)
        {
            if (!_largeDocumentDeferred || doc == null || history == null)
                return false;

            bool changed = false;
            foreach (Guid targetId in history.ParentIds.Concat(history.ChildIds).Distinct())
            {
                if (_documentModel.ObjectsById.ContainsKey(targetId))
                    continue;
                RhinoObject targetObject = doc.Objects.FindId(targetId);
                if (targetObject != null && !targetObject.IsDeleted)
                    changed |= _loadedLargeLayerIndices.Add(targetObject.Attributes.LayerIndex);
            }
            return changed;
        }

        /// <summary>
        /// Copies cached history into the current model for objects it contains; entries for
        /// objects not in the model remain cached for a later model.
        /// </summary>
        private void ApplyHistoryCacheToModel()
        {
            if (_documentModel == null)
                return;

            foreach (KeyValuePair<Guid, OutlinerHistoryModel> entry in _historyCache)
            {
                if (_documentModel.ObjectsById.ContainsKey(entry.Key))
                    _documentModel.HistoryByObjectId[entry.Key] = entry.Value;
            }
        }

        /// <summary>
        /// Incrementing the generation voids any queued InspectPendingHistory callback. With
        /// clearCache, resolved ids are forgotten too, so history is read again on the next
        /// selection.
        /// </summary>
        private void CancelHistoryInspection(bool clearCache)
        {
            _historyInspectionGeneration++;
            _historyInspectionQueued = false;
            _pendingHistoryObjectId = Guid.Empty;
            if (!clearCache)
                return;
            _historyCache.Clear();
            _resolvedHistoryObjectIds.Clear();
            _protectedHistoryObjectIds.Clear();
        }

        /// <summary>
        /// An object counts as missing when it is selected, exists undeleted in the document, but
        /// is absent from the model. An unchanged missing set requests nothing, so the same objects
        /// do not trigger repeated refreshes.
        /// </summary>
        private void RequestRefreshForMissingSelection(RhinoDoc doc)
        {
            if (doc == null || _documentModel == null || _snapshot == null)
            {
                _missingSelectedObjectIds.Clear();
                return;
            }

            var missingIds = new HashSet<Guid>(_selectedObjectIds.Where(id =>
            {
                RhinoObject rhinoObject = doc.Objects.FindId(id);
                return rhinoObject != null && !rhinoObject.IsDeleted && !_documentModel.ObjectsById.ContainsKey(id);
            }));
            if (missingIds.Count == 0)
            {
                _missingSelectedObjectIds.Clear();
                return;
            }
            if (_missingSelectedObjectIds.SetEquals(missingIds))
                return;

            _missingSelectedObjectIds.Clear();
            _missingSelectedObjectIds.UnionWith(missingIds);
            // In deferred mode, only objects whose layer is modelled and passes the layer filter,
            // or is temporarily revealed, count. A newly added layer index shows the loading text;
            // an already loaded layer shows the refreshing text. If none qualify, no refresh is
            // queued.
            if (_largeDocumentDeferred)
            {
                bool changed = false;
                bool retryLayerChanged = false;
                foreach (Guid id in missingIds)
                {
                    RhinoObject rhinoObject = doc.Objects.FindId(id);
                    if (rhinoObject == null ||
                        rhinoObject.IsDeleted ||
                        !_documentModel.LayersByIndex.TryGetValue(rhinoObject.Attributes.LayerIndex, out OutlinerLayerModel layer) ||
                        (!_viewState.LayerFilter.Matches(layer, _documentModel) &&
                         !_viewState.TemporarilyRevealedObjectIds.Contains(id)))
                        continue;
                    if (_loadedLargeLayerIndices.Add(layer.Index))
                        changed = true;
                    else
                        retryLayerChanged = true;
                }
                if (!changed && !retryLayerChanged)
                    return;
                _status.Text = changed
                    ? OutlinerStrings.LoadingSelectedObjects
                    : OutlinerStrings.RefreshingSelectedObjects;
                QueueTreeRefresh();
                return;
            }

            QueueTreeRefresh();
        }

        /// <summary>
        /// Logical groups are the selected groups among those containing a selected object, reduced
        /// to the outermost ones. If G2 is nested in G1 and both are selected, only G1 remains.
        /// Logical objects are selected objects not covered by a logical group's members. With no
        /// model, there are no logical groups and every selected object is logical.
        /// </summary>
        private void GetLogicalSelection(out HashSet<Guid> logicalGroupIds, out HashSet<Guid> logicalObjectIds)
        {
            var selectedGroupIds = new HashSet<Guid>();
            if (_documentModel != null)
            {
                var candidateGroupIds = new HashSet<Guid>();
                foreach (Guid selectedObjectId in _selectedObjectIds)
                {
                    if (_documentModel.ObjectsById.TryGetValue(selectedObjectId, out OutlinerObjectModel objectModel))
                        candidateGroupIds.UnionWith(objectModel.GroupIds);
                }
                foreach (Guid groupId in candidateGroupIds)
                {
                    if (IsGroupSelected(groupId))
                        selectedGroupIds.Add(groupId);
                }
            }

            logicalGroupIds = new HashSet<Guid>(selectedGroupIds.Where(groupId =>
            {
                Guid parentGroupId = _snapshot.GroupHierarchy.GetParentGroupId(groupId);
                while (parentGroupId != Guid.Empty)
                {
                    if (selectedGroupIds.Contains(parentGroupId))
                        return false;
                    parentGroupId = _snapshot.GroupHierarchy.GetParentGroupId(parentGroupId);
                }
                return true;
            }));

            HashSet<Guid> groupedSelectionIds = new HashSet<Guid>(logicalGroupIds.SelectMany(GetGroupMemberIds));
            logicalObjectIds = new HashSet<Guid>(_selectedObjectIds.Where(id => !groupedSelectionIds.Contains(id)));
        }

        /// <summary>
        /// Finds the boundary items that should show a selected-descendant marker. It sets or
        /// clears the marker value only on items whose state differs from the previous set, and
        /// returns those items so their cells can be redrawn.
        /// </summary>
        private ISet<TreeGridItem> UpdateCollapsedSelectionIndicators(ISet<Guid> logicalGroupIds, ISet<Guid> logicalObjectIds)
        {
            var changedItems = new HashSet<TreeGridItem>();
            if (_snapshot == null)
                return changedItems;

            var boundaryItems = new HashSet<TreeGridItem>();
            foreach (Guid groupId in logicalGroupIds)
            {
                // When the group has no slice items, in display modes other than All each
                // selected member is marked through its layer or group slice instead.
                if (!_snapshot.GroupSliceItemsByGroupId.TryGetValue(groupId, out IList<TreeGridItem> groupSliceItems))
                {
                    if (_viewState.DisplayMode != OutlinerDisplayMode.All)
                    {
                        foreach (Guid objectId in GetGroupMemberIds(groupId))
                        {
                            if (_selectedObjectIds.Contains(objectId))
                                AddDisplayModeSelectionBoundary(objectId, boundaryItems);
                        }
                    }
                    continue;
                }

                foreach (TreeGridItem groupSliceItem in groupSliceItems)
                    AddCollapsedSelectionBoundary(groupSliceItem, boundaryItems);
            }
            foreach (Guid objectId in logicalObjectIds)
            {
                if (!_snapshot.ObjectItems.TryGetValue(objectId, out TreeGridItem objectItem))
                {
                    AddDisplayModeSelectionBoundary(objectId, boundaryItems);
                    continue;
                }
                AddCollapsedSelectionBoundary(objectItem, boundaryItems);
            }

            // Items from the previous set that are no longer boundaries are cleared; new
            // boundaries are then marked, and the set is replaced.
            foreach (TreeGridItem item in _collapsedSelectionIndicatorItems)
            {
                if (!boundaryItems.Contains(item))
                {
                    item.SetValue(OutlinerValueIndex.ContainsSelectedDescendant, false);
                    changedItems.Add(item);
                }
            }
            foreach (TreeGridItem item in boundaryItems)
            {
                if (!_collapsedSelectionIndicatorItems.Contains(item))
                {
                    item.SetValue(OutlinerValueIndex.ContainsSelectedDescendant, true);
                    changedItems.Add(item);
                }
            }
            _collapsedSelectionIndicatorItems.Clear();
            _collapsedSelectionIndicatorItems.UnionWith(boundaryItems);
            return changedItems;
        }

        private void AddDisplayModeSelectionBoundary(Guid objectId, ISet<TreeGridItem> boundaryItems)
        {
            if (_snapshot == null ||
                _documentModel == null ||
                _viewState.DisplayMode == OutlinerDisplayMode.All ||
                !_documentModel.ObjectsById.TryGetValue(objectId, out OutlinerObjectModel objectModel))
                return;

            if (_viewState.DisplayMode == OutlinerDisplayMode.Structure)
            {
                IList<Guid> canonicalPath = _snapshot.GroupHierarchy.GetCanonicalGroupPath(objectId);
                for (int i = canonicalPath.Count - 1; i >= 0; i--)
                {
                    if (_snapshot.GroupSliceItems.TryGetValue(
                        new OutlinerGroupSliceKey(canonicalPath[i], objectModel.LayerId),
                        out TreeGridItem groupSliceItem))
                    {
                        boundaryItems?.Add(groupSliceItem);
                        return;
                    }
                }
            }

            if (_snapshot.LayerItems.TryGetValue(objectModel.LayerId, out TreeGridItem layerItem))
                boundaryItems?.Add(layerItem);
        }

        /// <summary>
        /// Ancestors are reversed to run root-first, so the outermost collapsed Layer, GroupSlice
        /// or Object ancestor is marked; that is the visible row hiding the selection. Expanded
        /// ancestors and other kinds are passed over, and nothing is added when no ancestor
        /// qualifies.
        /// </summary>
        private static void AddCollapsedSelectionBoundary(TreeGridItem selectedItem, ISet<TreeGridItem> boundaryItems)
        {
            var ancestors = new List<TreeGridItem>();
            for (TreeGridItem parent = selectedItem?.Parent as TreeGridItem; parent != null; parent = parent.Parent as TreeGridItem)
                ancestors.Add(parent);

            ancestors.Reverse();
            foreach (TreeGridItem ancestor in ancestors)
            {
                if (ancestor.Expanded ||
                    !(ancestor.Tag is OutlinerNodeReference reference) ||
                    (reference.Kind != OutlinerNodeKind.Layer &&
                     reference.Kind != OutlinerNodeKind.GroupSlice &&
                     reference.Kind != OutlinerNodeKind.Object))
                    continue;

                boundaryItems?.Add(ancestor);
                return;
            }
        }
    }
}
