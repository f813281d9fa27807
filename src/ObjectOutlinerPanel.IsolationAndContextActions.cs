/*
 * Mirrors Rhino's Isolate, IsolateLock, Unisolate and UnisolateLock commands for this panel's
 * document into the panel's isolation state, the workspace store and queued outliner refreshes,
 * and also holds context-menu helpers for selection, zoom, layer visibility and row expansion.
 * InitializeIsolationLifecycle attaches the static command, save and close handlers, and
 * DisposeIsolationLifecycle detaches them. When a start command begins, a pending request or a
 * stored one is handed to the isolation state. When the command ends, the state is completed or
 * cleared, persisted and refreshed, and a queued retarget request may start a new isolation. The
 * pending requests, the affected-object id set and _isolateState are shared by these handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Runtime;
using Rhino.UI;

namespace ObjectManager
{
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel
    {
        /// <summary>
        /// Command events are static and fire for every open document, so anything from another
        /// document is ignored.
        /// </summary>
        private void OnDocumentCommandStarted(object? sender, CommandEventArgs? e)
        {
            if (e is null ||
                e.DocumentRuntimeSerialNumber != _documentSerialNumber)
                return;

            UpdateToolbarButtonState();

            if (TryGetStartIsolationMode(e, out var mode))
            {
                var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
                // The pending request is used only when its mode matches the starting command. For
                // example, a pending Lock request with Isolate starting falls back to the store's
                // Visibility request.
                var request = _pendingIsolationRequest is { } pending &&
                                 pending.Mode == mode
                    ? pending.Request
                    : _workspaceStore?.PeekIsolationRequest(_documentSerialNumber, mode);
                _pendingIsolationRequest = null;
                _isolateState.BeginNativeIsolation(doc, request, mode);
            }
            else if (_pendingIsolationRequest is not null)
            {
                // Any other command discards the pending request, so it can only apply to the
                // command that comes right after it.
                _pendingIsolationRequest = null;
            }
        }

        private void OnDocumentCommandEnded(object? sender, CommandEventArgs? e)
        {
            if (e is null ||
                e.DocumentRuntimeSerialNumber != _documentSerialNumber)
                return;

            ClearCommandInputPointer();
            // Deferred so the toolbar reflects the state after the command has fully returned;
            // _isClosing is checked because the panel may close before the callback runs.
            Application.Instance.AsyncInvoke(() =>
            {
                if (!_isClosing)
                    UpdateToolbarButtonState();
            });

            if (TryGetStartIsolationMode(e, out _))
            {
                var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
                // The success flag lets the isolation state finish or abandon the isolation it
                // began at command start.
                _isolateState.CompleteNativeIsolation(doc, e.CommandResult == Result.Success);
                _workspaceStore?.UpdateIsolation(doc, _isolateState.CreateSnapshot(), _selectionController.Read(doc));
                // Affected ids accumulate in the shared set until QueueIsolateStateRefresh moves
                // them into a change.
                _pendingIsolateRefreshObjectIds.UnionWith(_isolateState.GetAffectedObjectIds());
                QueueIsolateStateRefresh();
                return;
            }

            // Only an end command whose mode matches the active isolation is handled; Unisolate
            // while IsolateLock is active is ignored.
            if (!TryGetEndIsolationMode(e, out var endMode) ||
                !_isolateState.IsActive ||
                _isolateState.Mode != endMode)
            {
                return;
            }

            // A failed or cancelled unisolate leaves the isolation active, drops any retarget
            // request and rebuilds the tree instead of refreshing individual rows.
            if (e.CommandResult != Result.Success)
            {
                _pendingRetargetRequest = null;
                _pendingIsolateRefreshObjectIds.Clear();
                QueueTreeRefresh();
                return;
            }

            // The affected ids are gathered before Clear, which would otherwise discard them.
            _pendingIsolateRefreshObjectIds.UnionWith(_isolateState.GetAffectedObjectIds());
            _isolateState.Clear();
            var endDoc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            // A null snapshot records in the store that no isolation is active.
            _workspaceStore?.UpdateIsolation(endDoc, null, _selectionController.Read(endDoc));
            var retarget = _pendingRetargetRequest;
            _pendingRetargetRequest = null;
            // A retarget starts the next isolation after this handler returns rather than inside
            // EndCommand; the pending refresh ids stay queued until that isolation ends.
            if (retarget is not null)
            {
                Application.Instance.AsyncInvoke(() =>
                {
                    if (!_isClosing)
                        StartIsolation(retarget.Request, retarget.Mode);
                });
            }
            else
            {
                QueueIsolateStateRefresh();
            }
        }

        /// <summary>
        /// Moves the pending ids into one change and empties the set, so each id is sent in only
        /// one queued change.
        /// </summary>
        private void QueueIsolateStateRefresh()
        {
            var change = new OutlinerStateChange { IsolateChanged = true };
            change.AddObjects(_pendingIsolateRefreshObjectIds);
            _pendingIsolateRefreshObjectIds.Clear();
            QueueStateRefresh(change);
        }

        /// <summary>
        /// Matches the English command name case-insensitively, so localized command names do not
        /// affect detection.
        /// </summary>
        private static bool IsCommand(CommandEventArgs? e, string englishName) =>
            e is not null &&
            string.Equals(e.CommandEnglishName, englishName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Maps Isolate to Visibility and IsolateLock to Lock; any other command yields None and
        /// false.
        /// </summary>
        private static bool TryGetStartIsolationMode(CommandEventArgs? e, out OutlinerIsolationMode mode)
        {
            if (IsCommand(e, "Isolate"))
            {
                mode = OutlinerIsolationMode.Visibility;
                return true;
            }

            if (IsCommand(e, "IsolateLock"))
            {
                mode = OutlinerIsolationMode.Lock;
                return true;
            }

            mode = OutlinerIsolationMode.None;
            return false;
        }

        /// <summary>
        /// Maps Unisolate to Visibility and UnisolateLock to Lock; any other command yields None
        /// and false.
        /// </summary>
        private static bool TryGetEndIsolationMode(CommandEventArgs? e, out OutlinerIsolationMode mode)
        {
            if (IsCommand(e, "Unisolate"))
            {
                mode = OutlinerIsolationMode.Visibility;
                return true;
            }

            if (IsCommand(e, "UnisolateLock"))
            {
                mode = OutlinerIsolationMode.Lock;
                return true;
            }

            mode = OutlinerIsolationMode.None;
            return false;
        }

        /// <summary>
        /// The leading underscore makes Rhino treat the string as the English command name; any
        /// mode other than Lock gives the visibility variant.
        /// </summary>
        private static string GetStartIsolationCommand(OutlinerIsolationMode mode) =>
            mode == OutlinerIsolationMode.Lock ? "_IsolateLock" : "_Isolate";

        private static string GetEndIsolationCommand(OutlinerIsolationMode mode) =>
            mode == OutlinerIsolationMode.Lock ? "_UnisolateLock" : "_Unisolate";

        private void ResetIsolateTracking()
        {
            _pendingIsolationRequest = null;
            _pendingRetargetRequest = null;
            _pendingIsolateRefreshObjectIds.Clear();
            _isolateState.Clear();
        }

        /// <summary>
        /// The flag keeps the static events from being subscribed twice; because they are static,
        /// DisposeIsolationLifecycle must run to detach them.
        /// </summary>
        private void InitializeIsolationLifecycle()
        {
            if (_isolationLifecycleEventsAttached)
                return;

            _isolationLifecycleEventsAttached = true;
            Rhino.Commands.Command.BeginCommand += OnDocumentCommandStarted;
            Rhino.Commands.Command.EndCommand += OnDocumentCommandEnded;
            RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
            RhinoDoc.CloseDocument += OnIsolationDocumentClosed;
        }

        private void DisposeIsolationLifecycle()
        {
            if (!_isolationLifecycleEventsAttached)
                return;

            _isolationLifecycleEventsAttached = false;
            Rhino.Commands.Command.BeginCommand -= OnDocumentCommandStarted;
            Rhino.Commands.Command.EndCommand -= OnDocumentCommandEnded;
            RhinoDoc.BeginSaveDocument -= OnBeginSaveDocument;
            RhinoDoc.CloseDocument -= OnIsolationDocumentClosed;
        }

        private void OnBeginSaveDocument(object? sender, DocumentSaveEventArgs? e)
        {
            // Workspace state is captured on a normal save but not on an export of the selected
            // objects.
            if (IsIsolationLifecycleDocument(e) && !e!.ExportSelected)
                CaptureWorkspaceState();
        }

        private void OnIsolationDocumentClosed(object? sender, DocumentEventArgs? e)
        {
            if (!IsIsolationLifecycleDocument(e))
                return;

            ResetIsolateTracking();
        }

        private bool IsIsolationLifecycleDocument(DocumentEventArgs? e)
        {
            // A document serial number of zero falls back to the runtime serial number of the
            // event's Document.
            return e is not null && (e.DocumentSerialNumber is not 0
                ? e.DocumentSerialNumber == _documentSerialNumber
                : e.Document?.RuntimeSerialNumber == _documentSerialNumber);
        }

        /// <summary>
        /// Returns the distinct ids of objects on any model layer for which IsLayerDescendantOf
        /// reports a relation to one of the roots. A null document, missing model or null roots
        /// gives an empty list.
        /// </summary>
        private List<Guid> GetLayerTreeObjectIds(RhinoDoc? doc, IEnumerable<Guid> rootLayerIds)
        {
            if (doc is null || _documentModel is null)
                return [];

            var roots = new HashSet<Guid>(rootLayerIds ?? []);
            var layerIds = new HashSet<Guid>(_documentModel.Layers
                .Where(layer => roots.Any(root => IsLayerDescendantOf(doc, layer.Id, root)))
                .Select(layer => layer.Id));
            return _documentModel.Objects
                .Where(item => layerIds.Contains(item.LayerId))
                .Select(item => item.Id)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Duplicate group ids are removed before expansion and duplicate member ids afterwards, so
        /// an object in two requested groups appears once.
        /// </summary>
        private List<Guid> GetGroupObjectIds(IEnumerable<Guid> groupIds) =>
            (groupIds ?? [])
                .Distinct()
                .SelectMany(GetGroupMemberIds)
                .Distinct()
                .ToList();

        private List<Guid> GetSelectableObjectIds(RhinoDoc? doc, IEnumerable<Guid> objectIds) =>
            _selectionController.GetSelectableIds(doc, objectIds).ToList();

        /// <summary>
        /// Does nothing while a command runs. Otherwise the ids are filtered to those the selection
        /// controller allows, applied to the document, and the panel is synchronized from the
        /// document.
        /// </summary>
        private void SelectObjects(RhinoDoc? doc, IEnumerable<Guid> objectIds)
        {
            if (doc is null || doc.IsCommandRunning)
                return;

            ApplyDocumentSelection(doc, GetSelectableObjectIds(doc, objectIds));
            SynchronizeSelectionFromDocument();
        }

        private static void ZoomToObjects(RhinoDoc? doc, IEnumerable<Guid> objectIds)
        {
            var view = doc?.Views.ActiveView;
            if (view is null)
                return;

            // Unset is not valid, so the first valid object box replaces it and later boxes are
            // unioned in. Deleted objects, objects without geometry and invalid boxes are skipped.
            var bounds = BoundingBox.Unset;
            foreach (var id in (objectIds ?? []).Distinct())
            {
                var rhinoObject = doc!.Objects.FindId(id);
                if (rhinoObject is null || rhinoObject.IsDeleted)
                    continue;

                var objectBounds = rhinoObject.Geometry is null
                    ? BoundingBox.Unset
                    : rhinoObject.Geometry.GetBoundingBox(true);
                if (!objectBounds.IsValid)
                    continue;

                if (bounds.IsValid)
                    bounds.Union(objectBounds);
                else
                    bounds = objectBounds;
            }

            // The view is redrawn only when there is a valid box and the zoom call reports
            // success.
            if (bounds.IsValid &&
                view.ActiveViewport.ZoomBoundingBox(bounds))
            {
                view.Redraw();
            }
        }

        /// <summary>
        /// A layer counts as editable only if it exists, is not deleted and is not a reference
        /// layer.
        /// </summary>
        private static bool IsEditableLayer(RhinoDoc? doc, Guid layerId)
        {
            var layer = doc?.Layers.FindId(layerId);
            return layer is not null && !layer.IsDeleted && !layer.IsReference;
        }

        private static bool IsEditableObject(RhinoDoc? doc, Guid objectId)
        {
            var rhinoObject = doc?.Objects.FindId(objectId);
            return rhinoObject is not null && !rhinoObject.IsDeleted && !rhinoObject.IsReference;
        }

        private void CreateContextSublayer(RhinoDoc? doc, Guid parentLayerId)
        {
            CreateSublayer(doc, parentLayerId, randomColor: false);
        }

        /// <summary>
        /// Walks up from the target through its parents and collects their ids; HashSet.Add
        /// returning false ends the walk if a parent id repeats. For target C under B under A, the
        /// set is {C, B, A} and every other non-reference layer is hidden.
        /// </summary>
        private void OneLayerOn(RhinoDoc? doc, Guid layerId)
        {
            var target = doc?.Layers.FindId(layerId);
            if (target is null || target.IsDeleted || target.IsReference)
                return;
            var visibleLayerIds = new HashSet<Guid>();
            var chainLayerId = target.Id;
            while (chainLayerId != Guid.Empty && visibleLayerIds.Add(chainLayerId))
            {
                var chainLayer = doc!.Layers.FindId(chainLayerId);
                if (chainLayer is null)
                    break;

                chainLayerId = chainLayer.ParentLayerId;
            }

            ModifyDocument(doc, OutlinerStrings.UndoOneLayerOn, () =>
            {
                // The target is made current first, and the result of that call seeds the change
                // flag returned to ModifyDocument.
                var changed = doc!.Layers.SetCurrentLayerIndex(target.Index, true);
                foreach (var layer in GetSortedActiveLayers(doc))
                {
                    if (layer.IsReference)
                        continue;

                    var desiredVisible = visibleLayerIds.Contains(layer.Id);
                    // A layer is skipped only when both its current and persistent visibility
                    // already match, which avoids unnecessary Modify calls.
                    if (layer.IsVisible == desiredVisible && layer.PersistentVisibility == desiredVisible)
                        continue;

                    layer.IsVisible = desiredVisible;
                    layer.SetPersistentVisibility(desiredVisible);
                    changed |= doc.Layers.Modify(layer, layer.Id, true);
                }

                return changed;
            });
        }

        /// <summary>
        /// Applies one expansion value to every model layer, every group slice in the snapshot and
        /// every known expandable object, then saves the workspace state and rebuilds the
        /// projection.
        /// </summary>
        private void SetAllExpanded(bool expanded)
        {
            if (_documentModel is null ||
                _snapshot is null)
            {
                return;
            }

            foreach (var layer in _documentModel.Layers)
                _layerExpansionState[layer.Id] = expanded;

            foreach (var slice in _snapshot.GroupSliceItems.Keys)
                SetGroupExpansionState(slice, expanded);

            foreach (var objectId in GetKnownExpandableObjectIds())
                _historyExpansionState[objectId] = expanded;

            CaptureWorkspaceState();
            RefreshProjection();
        }

        /// <summary>
        /// The planner decides which group slices and history objects change, and TargetSlices
        /// holds the containers that must be opened first.
        /// </summary>
        private void SetGroupContentsExpanded(
            IEnumerable<OutlinerGroupSliceKey>? groupSlices,
            bool expanded)
        {
            if (_documentModel is null ||
                _snapshot is null)
            {
                return;
            }

            var plan = OutlinerGroupExpansionPlanner.Create(
                _documentModel,
                groupSlices,
                _snapshot.GroupSliceItems.Keys,
                GetKnownExpandableObjectIds());
            // Nothing is changed or saved when the plan has no target slices.
            if (plan.TargetSlices.Count == 0)
                return;

            // Expand the container first so descendant rows are available in the refreshed projection.
            foreach (var slice in plan.TargetSlices)
                SetGroupExpansionState(slice, true);

            foreach (var slice in plan.GroupSlices)
                SetGroupExpansionState(slice, expanded);

            foreach (var objectId in plan.HistoryObjectIds)
                _historyExpansionState[objectId] = expanded;

            CaptureWorkspaceState();
            RefreshProjection();
        }

        /// <summary>
        /// Objects count as expandable if they have a history record or a non-empty block
        /// definition id; the list is materialized without duplicates.
        /// </summary>
        private IEnumerable<Guid> GetKnownExpandableObjectIds()
        {
            if (_documentModel is null)
                return [];

            return _documentModel.HistoryByObjectId.Keys
                .Concat(_documentModel.Objects
                    .Where(item => item.BlockDefinitionId != Guid.Empty)
                    .Select(item => item.Id))
                .Distinct()
                .ToList();
        }
    }
}
