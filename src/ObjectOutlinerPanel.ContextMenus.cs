/*
 * Builds the outliner tree's right-click menus and starts or ends isolation from them. A secondary
 * click on a visibility or lock glyph toggles isolation directly. Any other click opens a menu
 * chosen by the clicked node's kind, or a blank-area menu when no node was hit. Each menu acts on
 * a context target: the clicked node alone, or every selected node of its kind when the clicked
 * row is part of the selection. Isolation selects the target objects in the document, then runs a
 * script command. The pending request and any retarget request are kept in fields between those
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace ObjectManager
{
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel
    {
        /// <summary>
        /// Renames in two passes: every group first gets a unique temporary name, then its final
        /// name. This way a swap such as A→B and B→A never asks for a name that another group in
        /// the batch still holds. Stops at the first rename that fails and returns false. Returns
        /// true only when the list had at least one change and every rename succeeded.
        /// </summary>
        private bool RenameGroupsInTwoPhases(RhinoDoc doc, IEnumerable<BatchRenameChange> changes)
        {
            // Materialized once so both passes walk the same sequence, even if the caller passed a
            // lazy enumerable.
            List<BatchRenameChange> changeList = changes.ToList();
            bool changed = false;
            foreach (BatchRenameChange change in changeList)
            {
                int index = change.Target.Node.NativeIndex;
                // The "N" format gives 32 hex digits with no hyphens, so each temporary name is
                // distinct within the batch.
                if (!doc.Groups.ChangeGroupName(index, "ObjectOutlinerTemp_" + Guid.NewGuid().ToString("N")))
                    return false;
                changed = true;
            }

            foreach (BatchRenameChange change in changeList)
            {
                if (!doc.Groups.ChangeGroupName(change.Target.Node.NativeIndex, change.Name))
                    return false;
            }

            // An empty batch returns false even though nothing failed.
            return changed;
        }

        /// <summary>
        /// Cancels any open name edit first. Then the click goes one of three ways: a glyph click
        /// toggles isolation, a click on no node opens the blank menu, and anything else opens the
        /// node menu.
        /// </summary>
        private void HandleTreeAlternateClick(PointF location)
        {
            _nameCell?.CancelActiveEdit();
            TreeGridCell cell = _tree.GetCellAt(location);
            TreeGridItem clickedItem = cell?.Item as TreeGridItem;
            ObjectManager.Outliner.OutlinerNodeReference clickedNode = clickedItem?.Tag as ObjectManager.Outliner.OutlinerNodeReference;
            // The mode comes from the clicked column: the visibility column gives Visibility, the
            // lock column gives Lock, and every other column gives None.
            ObjectManager.Outliner.OutlinerIsolationMode requestedMode =
                cell?.Column == _visibilityColumn ? ObjectManager.Outliner.OutlinerIsolationMode.Visibility
                    : cell?.Column == _lockColumn ? ObjectManager.Outliner.OutlinerIsolationMode.Lock
                    : ObjectManager.Outliner.OutlinerIsolationMode.None;
            // One slot holds the visibility glyph and the other the lock glyph; when the mode is None
            // this falls to the lock slot, but the mode check below already rejects that case.
            int columnValueIndex = requestedMode == ObjectManager.Outliner.OutlinerIsolationMode.Visibility
                ? ObjectManager.Outliner.OutlinerValueIndex.Visibility
                : ObjectManager.Outliner.OutlinerValueIndex.Lock;
            // A glyph click needs a populated value slot for that column and a node kind that can
            // be isolated. Rows whose slot is null or too short fall through to the context menu
            // instead.
            bool isolateGlyphClick = cell != null && clickedItem != null && clickedNode != null &&
                requestedMode != ObjectManager.Outliner.OutlinerIsolationMode.None &&
                clickedItem.Values != null && clickedItem.Values.Length > columnValueIndex &&
                clickedItem.Values[columnValueIndex] != null &&
                CanIsolateNodeKind(clickedNode.Kind);
            if (isolateGlyphClick)
            {
                OutlinerContextTarget target = ResolveContextTarget(clickedItem, clickedNode);
                // Clicking the glyph of the current explicit target in the same mode turns
                // isolation off, so the glyph acts as a toggle.
                if (_isolateState.IsExplicitTarget(clickedNode, requestedMode))
                {
                    RequestEndIsolation();
                    return;
                }

                ObjectManager.Outliner.OutlinerIsolateRequest request = CreateIsolateRequest(target);
                // A request with no objects is dropped silently; the return below still runs, so
                // no menu appears either.
                if (request != null && request.ObjectIds.Count > 0)
                {
                    StartIsolation(request, requestedMode);
                }

                return;
            }

            // The click hit empty space, or a row whose tag is not an outliner node.
            if (clickedItem == null || clickedNode == null)
            {
                ShowBlankContextMenu(location);
                return;
            }

            ShowNodeContextMenu(ResolveContextTarget(clickedItem, clickedNode), location);
        }

        /// <summary>
        /// Reference kinds such as group-member and history references are excluded, so their
        /// glyphs never trigger isolation.
        /// </summary>
        private static bool CanIsolateNodeKind(ObjectManager.Outliner.OutlinerNodeKind kind)
        {
            return kind == ObjectManager.Outliner.OutlinerNodeKind.Layer ||
                kind == ObjectManager.Outliner.OutlinerNodeKind.GroupSlice ||
                kind == ObjectManager.Outliner.OutlinerNodeKind.Object;
        }

        /// <summary>
        /// Example: rows for two objects and one layer are selected, and the user right-clicks one
        /// of the objects. The target is then both objects, because other kinds are dropped. If the
        /// clicked row is not selected, only that node is targeted. Nodes are de-duplicated by Id,
        /// keeping the first, because one object can appear in several rows.
        /// </summary>
        private OutlinerContextTarget ResolveContextTarget(TreeGridItem clickedItem, ObjectManager.Outliner.OutlinerNodeReference clickedNode)
        {
            List<ObjectManager.Outliner.OutlinerNodeReference> nodes;
            // Tree items are compared by identity, not by value.
            bool clickedSelected = _tree.SelectedItems.OfType<TreeGridItem>().Any(item => ReferenceEquals(item, clickedItem));
            if (!clickedSelected)
            {
                nodes = new List<ObjectManager.Outliner.OutlinerNodeReference> { clickedNode };
            }
            else
            {
                nodes = _tree.SelectedItems.OfType<TreeGridItem>()
                    .Select(item => item.Tag as ObjectManager.Outliner.OutlinerNodeReference)
                    .Where(node => node != null && node.Kind == clickedNode.Kind)
                    .GroupBy(node => node.Id)
                    .Select(group => group.First())
                    .ToList();
            }

            // Read-only relationship nodes always act alone, overriding any multi-selection.
            if (clickedNode.IsReadOnlyRelationship)
            {
                nodes.Clear();
                nodes.Add(clickedNode);
            }

            return new OutlinerContextTarget { ClickedItem = clickedItem, ClickedNode = clickedNode, Nodes = nodes };
        }

        /// <summary>
        /// Menu items are shown even when the document cannot be edited (document not found, or a
        /// command running), but they are disabled. Node kinds not listed in the switch add
        /// nothing, although the exit-isolate fallback may still add an item. The menu opens only
        /// if it ended up with items.
        /// </summary>
        private void ShowNodeContextMenu(OutlinerContextTarget target, PointF location)
        {
            ContextMenu menu = new ContextMenu();
            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            bool editable = doc != null && !doc.IsCommandRunning;

            switch (target.ClickedNode.Kind)
            {
                case ObjectManager.Outliner.OutlinerNodeKind.Layer:
                    BuildLayerContextMenu(menu, target, doc, editable);
                    break;

                case ObjectManager.Outliner.OutlinerNodeKind.GroupSlice:
                    BuildGroupContextMenu(menu, target, doc, editable);
                    break;

                case ObjectManager.Outliner.OutlinerNodeKind.Object:
                    BuildObjectContextMenu(menu, target, doc, editable);
                    break;

                case ObjectManager.Outliner.OutlinerNodeKind.GroupMemberReference:
                case ObjectManager.Outliner.OutlinerNodeKind.HistoryReference:
                    // The && short-circuit means doc.Objects is only read when editable is true,
                    // so a null document is never dereferenced.
                    AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.ZoomOriginal,
                        editable && doc.Objects.FindId(target.ClickedNode.Id) != null,
                        () => ZoomToObjects(doc, new[] { target.ClickedNode.Id }));
                    break;
            }

            AddExitIsolateFallback(menu, editable, target.ClickedNode);

            if (menu.Items.Count > 0)
            {
                menu.Show(_tree, location);
            }
        }

        private void BuildLayerContextMenu(ContextMenu menu, OutlinerContextTarget target, RhinoDoc doc, bool editable)
        {
            PopulateStandardLayerContextMenu(menu, target, doc, editable);
        }

        private void BuildGroupContextMenu(ContextMenu menu, OutlinerContextTarget target, RhinoDoc doc, bool editable)
        {
            // Member ids are looked up only when the menu is editable. Otherwise the empty list
            // leaves zoom disabled.
            List<Guid> objectIds = editable ? GetGroupObjectIds(target.Nodes.Select(node => node.Id)) : new List<Guid>();
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.ZoomMembers, editable && objectIds.Count > 0, () => ZoomToObjects(doc, objectIds));
            AddIsolationMenuItems(menu, target, editable);
            menu.Items.Add(new SeparatorMenuItem());
            // Enabled when at least one targeted node is still a known group in the document
            // model.
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.Ungroup,
                editable && target.Nodes.Any(node => _documentModel != null && _documentModel.GroupsById.ContainsKey(node.Id)),
                () => UngroupContextGroups(doc, target.Nodes.Select(node => node.Id)));
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.Rename, editable, () => BeginNameEdit(target.ClickedItem));
            // Batch rename needs more than one targeted group.
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.BatchRename, editable && target.Nodes.Count > 1, () => ShowBatchRename(doc, target.Nodes));
            menu.Items.Add(new SeparatorMenuItem());
            // A slice key pairs the group id with its owner id. The same group under two owners
            // therefore gives two slices, and duplicate pairs collapse through Distinct.
            List<ObjectManager.Outliner.OutlinerGroupSliceKey> groupSlices = target.Nodes
                .Where(node => node.Kind == ObjectManager.Outliner.OutlinerNodeKind.GroupSlice)
                .Select(node => new ObjectManager.Outliner.OutlinerGroupSliceKey(node.Id, node.OwnerId))
                .Distinct()
                .ToList();
            // Expand and collapse are enabled only if a slice's tree item in the current snapshot
            // actually has children.
            bool hasExpandableContent = groupSlices.Any(key => _snapshot != null &&
                _snapshot.GroupSliceItems.TryGetValue(key, out TreeGridItem item) &&
                item.Children.Count > 0);
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.ExpandChildren, editable && hasExpandableContent, () => SetGroupContentsExpanded(groupSlices, true));
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.CollapseChildren, editable && hasExpandableContent, () => SetGroupContentsExpanded(groupSlices, false));
        }

        private void BuildObjectContextMenu(ContextMenu menu, OutlinerContextTarget target, RhinoDoc doc, bool editable)
        {
            List<Guid> objectIds = target.Nodes.Select(node => node.Id).Distinct().ToList();
            // Only canonical nodes whose objects pass IsEditableObject feed the history, grouping,
            // sublayer and batch-rename commands. Zoom and isolation use the full target.
            List<ObjectManager.Outliner.OutlinerNodeReference> editableObjectNodes = target.Nodes
                .Where(node => node.IsCanonical && IsEditableObject(doc, node.Id))
                .ToList();
            // The short-circuit on editable also keeps FindId from running against a null
            // document.
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.Zoom, editable && objectIds.Any(id => doc.Objects.FindId(id) != null), () => ZoomToObjects(doc, objectIds));
            AddIsolationMenuItems(menu, target, editable);
            List<Guid> historyRootIds = editableObjectNodes.Select(node => node.Id).Distinct().ToList();
            // Called even when the menu is not editable. A null document yields an empty list,
            // which hides the history section.
            IList<Guid> knownHistoryInputIds = GetKnownHistoryInputObjectIds(doc, historyRootIds);
            // The history section appears only when inputs are known. Hide is enabled if any input
            // is visible, and Show if any input is hidden.
            if (knownHistoryInputIds.Count > 0)
            {
                menu.Items.Add(new SeparatorMenuItem());
                AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.HideHistoryInputs,
                    editable && knownHistoryInputIds.Any(id =>
                    {
                        RhinoObject inputObject = doc.Objects.FindId(id);
                        return inputObject != null && !inputObject.IsHidden;
                    }),
                    () => SetHistoryInputVisibility(doc, historyRootIds, false));
                AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.ShowHistoryInputs,
                    editable && knownHistoryInputIds.Any(id =>
                    {
                        RhinoObject inputObject = doc.Objects.FindId(id);
                        return inputObject != null && inputObject.IsHidden;
                    }),
                    () => SetHistoryInputVisibility(doc, historyRootIds, true));
            }

            // Grouping needs at least two editable canonical objects.
            if (editableObjectNodes.Count > 1)
            {
                menu.Items.Add(new SeparatorMenuItem());
                AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.GroupSelectedObjects,
                    editable, () => GroupSelectedObjectNodes(doc, editableObjectNodes));
            }
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.MoveToNewSublayer,
                editable && editableObjectNodes.Count > 0,
                () => ShowMoveToNewSublayer(doc, target.ClickedNode, editableObjectNodes));
            // Rename always edits the clicked row alone, and only if the row is available and its
            // object is editable.
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.Rename, editable && !IsUnavailable(target.ClickedItem) && IsEditableObject(doc, target.ClickedNode.Id), () => BeginNameEdit(target.ClickedItem));
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.BatchRename, editable && editableObjectNodes.Count > 1, () => ShowBatchRename(doc, editableObjectNodes));
        }

        /// <summary>
        /// Walks the model's history links from the given result objects. It keeps only inputs that
        /// exist in the document, are not deleted and are not reference objects.
        /// </summary>
        private IList<Guid> GetKnownHistoryInputObjectIds(RhinoDoc doc, IEnumerable<Guid> resultIds)
        {
            if (doc == null || _documentModel == null)
                return Array.Empty<Guid>();

            return ObjectManager.Outliner.OutlinerHistoryTraversal
                .GetKnownInputs(_documentModel.HistoryByObjectId, resultIds)
                .Where(id =>
                {
                    RhinoObject obj = doc.Objects.FindId(id);
                    return obj != null && !obj.IsDeleted && !obj.IsReference;
                })
                .ToList();
        }

        /// <summary>
        /// Recomputes the inputs when clicked rather than reusing the list from menu build time, so
        /// it reflects the current state. An empty set returns before any undo record is made.
        /// </summary>
        private void SetHistoryInputVisibility(RhinoDoc doc, IEnumerable<Guid> resultIds, bool visible)
        {
            List<Guid> targetIds = GetKnownHistoryInputObjectIds(doc, resultIds)
                .Where(id =>
                {
                    RhinoObject obj = doc.Objects.FindId(id);
                    // Comparing IsHidden with visible keeps only objects that need the change.
                    // Showing picks hidden inputs; hiding picks visible ones.
                    return obj != null && obj.IsHidden == visible;
                })
                .ToList();
            if (targetIds.Count == 0)
                return;

            // The state change names the affected objects for ModifyStateDocument. The undo label
            // follows the direction.
            ObjectManager.Outliner.OutlinerStateChange change = new ObjectManager.Outliner.OutlinerStateChange()
                .AddObjects(targetIds);
            ModifyStateDocument(
                doc,
                visible ? ObjectManager.Outliner.OutlinerStrings.UndoShowHistoryInputs : ObjectManager.Outliner.OutlinerStrings.UndoHideHistoryInputs,
                change,
                () =>
                {
                    bool modified = false;
                    foreach (Guid id in targetIds)
                    {
                        // modified goes after the call so every object is processed. With modified
                        // first, the short-circuit would skip every call after the first success.
                        modified = visible
                            ? doc.Objects.Show(id, true) || modified
                            : doc.Objects.Hide(id, true) || modified;
                    }

                    return modified;
                });
        }

        /// <summary>
        /// Visibility isolation is listed before lock isolation.
        /// </summary>
        private void AddIsolationMenuItems(ContextMenu menu, OutlinerContextTarget target, bool editable)
        {
            AddIsolationMenuItem(menu, target, editable, ObjectManager.Outliner.OutlinerIsolationMode.Visibility);
            AddIsolationMenuItem(menu, target, editable, ObjectManager.Outliner.OutlinerIsolationMode.Lock);
        }

        /// <summary>
        /// If the clicked node is already the explicit target in this mode, an exit item replaces
        /// the isolate item. Otherwise the request is built when the menu is built, only if
        /// editable. The item is enabled only if the request has objects, and its click reuses that
        /// captured request.
        /// </summary>
        private void AddIsolationMenuItem(ContextMenu menu, OutlinerContextTarget target, bool editable,
            ObjectManager.Outliner.OutlinerIsolationMode mode)
        {
            bool isLockMode = mode == ObjectManager.Outliner.OutlinerIsolationMode.Lock;
            if (_isolateState.IsExplicitTarget(target.ClickedNode, mode))
            {
                AddMenuItem(menu,
                    isLockMode ? ObjectManager.Outliner.OutlinerStrings.ExitIsolateLock : ObjectManager.Outliner.OutlinerStrings.ExitIsolate,
                    editable,
                    () => RequestEndIsolation());
                return;
            }

            ObjectManager.Outliner.OutlinerIsolateRequest request = editable
                ? CreateIsolateRequest(target)
                : null;
            AddMenuItem(menu,
                isLockMode ? ObjectManager.Outliner.OutlinerStrings.IsolateLock : ObjectManager.Outliner.OutlinerStrings.Isolate,
                request != null && request.ObjectIds.Count > 0,
                () => StartIsolation(request, mode));
        }

        /// <summary>
        /// Offers an exit from active isolation on any node that is not its explicit target in the
        /// current mode. The explicit target already got an exit item from AddIsolationMenuItem.
        /// The blank menu passes a null node.
        /// </summary>
        private void AddExitIsolateFallback(ContextMenu menu, bool editable, ObjectManager.Outliner.OutlinerNodeReference clickedNode)
        {
            if (!_isolateState.IsActive || _isolateState.IsExplicitTarget(clickedNode, _isolateState.Mode))
                return;

            // The separator is added only when items come before it.
            if (menu.Items.Count > 0)
                menu.Items.Add(new SeparatorMenuItem());

            AddMenuItem(menu,
                _isolateState.Mode == ObjectManager.Outliner.OutlinerIsolationMode.Lock
                    ? ObjectManager.Outliner.OutlinerStrings.ExitIsolateLock
                    : ObjectManager.Outliner.OutlinerStrings.ExitIsolate,
                editable,
                () => RequestEndIsolation());
        }

        /// <summary>
        /// This menu always has items, so it is shown without the count check used for node menus.
        /// </summary>
        private void ShowBlankContextMenu(PointF location)
        {
            ContextMenu menu = new ContextMenu();
            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            bool editable = doc != null && !doc.IsCommandRunning;
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.NewLayer, editable, () => CreateRootLayer(doc, false));
            menu.Items.Add(new SeparatorMenuItem());
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.ExpandAll, editable, () => SetAllExpanded(true));
            AddMenuItem(menu, ObjectManager.Outliner.OutlinerStrings.CollapseAll, editable, () => SetAllExpanded(false));
            AddExitIsolateFallback(menu, editable, null);
            menu.Show(_tree, location);
        }

        /// <summary>
        /// A click handler is attached only when the item is enabled and has an action. A disabled
        /// item is inert even if an action was passed.
        /// </summary>
        private static void AddMenuItem(ContextMenu menu, string text, bool enabled, Action action)
        {
            ButtonMenuItem item = new ButtonMenuItem { Text = text, Enabled = enabled };
            if (enabled && action != null)
            {
                item.Click += (sender, e) => action();
            }

            menu.Items.Add(item);
        }

        /// <summary>
        /// Uses the currently editable document, not the panel's stored serial number, and returns
        /// null if there is none. Layers expand to the objects in their layer trees. Groups expand
        /// to their members. Objects contribute their own de-duplicated ids. The node ids are
        /// carried alongside the object ids, and other kinds return null.
        /// </summary>
        private ObjectManager.Outliner.OutlinerIsolateRequest CreateIsolateRequest(OutlinerContextTarget target)
        {
            RhinoDoc doc = GetEditableDocument();
            if (doc == null || target == null || target.ClickedNode == null)
                return null;

            ObjectManager.Outliner.OutlinerIsolateTargetKind kind;
            List<Guid> objectIds;
            switch (target.ClickedNode.Kind)
            {
                case ObjectManager.Outliner.OutlinerNodeKind.Layer:
                    kind = ObjectManager.Outliner.OutlinerIsolateTargetKind.Layer;
                    objectIds = GetLayerTreeObjectIds(doc, target.Nodes.Select(node => node.Id));
                    break;

                case ObjectManager.Outliner.OutlinerNodeKind.GroupSlice:
                    kind = ObjectManager.Outliner.OutlinerIsolateTargetKind.Group;
                    objectIds = GetGroupObjectIds(target.Nodes.Select(node => node.Id));
                    break;

                case ObjectManager.Outliner.OutlinerNodeKind.Object:
                    kind = ObjectManager.Outliner.OutlinerIsolateTargetKind.Object;
                    objectIds = target.Nodes.Select(node => node.Id).Distinct().ToList();
                    break;

                default:
                    return null;
            }

            return new ObjectManager.Outliner.OutlinerIsolateRequest(kind, target.Nodes.Select(node => node.Id), objectIds);
        }

        private void StartIsolation(ObjectManager.Outliner.OutlinerIsolateRequest request, ObjectManager.Outliner.OutlinerIsolationMode mode)
        {
            RhinoDoc doc = GetEditableDocument();
            if (doc == null || request == null || request.ObjectIds.Count == 0 ||
                mode == ObjectManager.Outliner.OutlinerIsolationMode.None)
                return;

            // While isolation is active, this ends it with a retarget request carrying the new
            // mode and request, instead of starting a second isolation.
            if (_isolateState.IsActive)
            {
                RequestEndIsolation(new OutlinerIsolationCommandRequest(mode, request));
                return;
            }

            List<Guid> selectableObjectIds = GetSelectableObjectIds(doc, request.ObjectIds);
            if (selectableObjectIds.Count == 0)
                return;
            // Rebuilt with the same kind and node ids, but with only the objects that can be
            // selected.
            request = new ObjectManager.Outliner.OutlinerIsolateRequest(request.Kind, request.NodeIds, selectableObjectIds);

            // Captured before selecting so a failed start command can restore the user's
            // selection.
            ISet<Guid> originalSelection = _selectionController.Read(doc);
            // The pending request is recorded and staged before the selection and command run.
            _pendingIsolationRequest = new OutlinerIsolationCommandRequest(mode, request);
            _workspaceStore?.StageIsolationRequest(doc.RuntimeSerialNumber, mode, request);
            // The flag is set only around the document selection change and is cleared in finally,
            // even if Apply throws.
            _syncingDocumentSelection = true;
            try
            {
                var outcome = _selectionController.Apply(doc, request.ObjectIds);
                // If the selection only partly applied, the pending request is cleared and the
                // start command is never run.
                if (!outcome.FullyApplied)
                {
                    _pendingIsolationRequest = null;
                    QueueSelectionRefresh();
                    return;
                }
                doc.Views.Redraw();
            }
            finally
            {
                _syncingDocumentSelection = false;
            }

            // If the start script fails, the pending request is cleared and the original selection
            // is put back under the same flag.
            if (!RhinoApp.RunScript(doc.RuntimeSerialNumber, GetStartIsolationCommand(mode), false))
            {
                _pendingIsolationRequest = null;
                _syncingDocumentSelection = true;
                try
                {
                    _selectionController.Apply(doc, originalSelection);
                    doc.Views.Redraw();
                }
                finally
                {
                    _syncingDocumentSelection = false;
                }
                QueueSelectionRefresh();
            }
        }

        /// <summary>
        /// Does nothing unless isolation is active. The retarget request is stored before the end
        /// command runs, and it is cleared again if the script fails. The end command matches the
        /// mode that is active now.
        /// </summary>
        private void RequestEndIsolation(OutlinerIsolationCommandRequest retargetRequest = null)
        {
            RhinoDoc doc = GetEditableDocument();
            if (doc == null || !_isolateState.IsActive)
                return;

            _pendingRetargetRequest = retargetRequest;
            if (!RhinoApp.RunScript(doc.RuntimeSerialNumber, GetEndIsolationCommand(_isolateState.Mode), false))
                _pendingRetargetRequest = null;
        }
    }
}
