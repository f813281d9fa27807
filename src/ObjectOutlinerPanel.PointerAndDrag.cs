/*
 * Turns pointer input on the outliner tree into middle-button panning, context clicks, per-cell
 * state gestures, link-style reference pointers, command-input picks, deferred cell toggles,
 * expansion-aware selection, and drag-and-drop of objects, layers and group slices. A press
 * records at most one pending gesture in instance fields. Later moves continue that gesture, drop
 * it once the pointer leaves the drag threshold, or start a drag. The release then completes it.
 * The fields _dragStartPoint, _blockedPointerNode, _commandInputPointerNode, _dragSourceNode and
 * the _dragged* set carry state between the handlers, and ClearDragState resets all of them.
 * Drag-over and drop both check the target with CanDrop, and the drop then hands off to a move
 * method chosen by the stored dragged kind.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using ObjectManager.Outliner;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ObjectManager
{
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel
    {
        /// <summary>
        /// Checks cases in a fixed priority: middle-button pan, alternate click, then for the
        /// primary button a reference pointer, block components, a state gesture, blocked cells, a
        /// command-input pick, and finally a possible expansion and drag source. The first case
        /// that matches returns, so one press never arms two gestures.
        /// </summary>
        private void OnTreeMouseDown(object sender, MouseEventArgs e)
        {
            // Every pending gesture from an earlier press is dropped first, so stale fields cannot
            // leak into the move and release handling of this press.
            EndStateGesture();
            CancelReferencePointer();
            ClearPotentialExpansionGesture();
            SetLinkCursor(false);
            _dragSourceNode = null;
            ClearCommandInputPointer();
            _blockedPointerNode = null;
            _blockedPointerColumn = null;

            if (e.Buttons == MouseButtons.Middle)
            {
                // When the adapter handles pointer input natively, the event is consumed without a
                // managed pan. Otherwise it is consumed only if BeginTreePan succeeds, so a
                // refused pan, for example during a name edit, leaves the event to the tree.
                e.Handled = _treePanAdapter.HandlesPointerInput || BeginTreePan(e.Location);
                return;
            }

            if (e.Buttons == MouseButtons.Alternate)
            {
                HandleTreeAlternateClick(e.Location);
                e.Handled = true;
                return;
            }

            // Combined buttons, such as primary plus another button, do not equal Primary, so they
            // fall out here without being handled.
            if (e.Buttons != MouseButtons.Primary)
            {
                return;
            }

            // The selection gate is marked before the hit test, so even a press on empty space
            // counts as user input.
            _selectionEventGate.BeginUserInput();
            var cell = _tree.GetCellAt(e.Location);
            var item = cell?.Item as TreeGridItem;
            var node = item?.Tag as OutlinerNodeReference;
            // Empty rows and items without a node tag return unhandled and keep the tree's default
            // behavior.
            if (cell == null || node == null)
            {
                return;
            }

            if (cell.Column == _nameColumn && node.IsObjectReference && BeginReferencePointer(node, e.Location))
            {
                e.Handled = true;
                return;
            }

            // Block definition components consume the press and do nothing, so they get no
            // selection, toggle or drag from it.
            if (node.Kind == OutlinerNodeKind.BlockDefinitionComponent)
            {
                e.Handled = true;
                return;
            }

            var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (TryBeginStateGesture(doc, cell.Column, node, e.Location))
            {
                e.Handled = true;
                return;
            }

            // A press in the current column of a layer does not act yet. Node and column are
            // stored, and OnTreeMouseUp calls SetCurrentLayer only if the release lands on the
            // same cell within the drag threshold.
            if (node.Kind == OutlinerNodeKind.Layer && cell.Column == _currentColumn)
            {
                _blockedPointerNode = node;
                _blockedPointerColumn = cell.Column;
                _dragStartPoint = e.Location;
                e.Handled = true;
                return;
            }

            // Unavailable objects are stored the same way, which blocks selection and dragging. A
            // release on the same cell can still run that column's toggle in OnTreeMouseUp.
            if (node.Kind == OutlinerNodeKind.Object && IsUnavailable(item))
            {
                _blockedPointerNode = node;
                _blockedPointerColumn = cell.Column;
                _dragStartPoint = e.Location;
                e.Handled = true;
                return;
            }

            // IDs are looked up only for name-column presses with a live document. In every other
            // case the empty array skips the command-input block.
            var commandInputObjectIds = cell.Column == _nameColumn && doc != null
                ? GetCommandInputObjectIds(node)
                : Array.Empty<Guid>();
            if (commandInputObjectIds.Count > 0)
            {
                if ((node.Kind == OutlinerNodeKind.Object && node.IsCanonical)
                    || node.Kind == OutlinerNodeKind.GroupSlice)
                {
                    var commandInput = _commandInputBridge.Inspect(doc);
                    if (commandInput.ShouldTrace)
                    {
                        // The name is read only when Values is long enough. A null Values counts
                        // as length 0, so the trace gets an empty name.
                        var name = (item.Values?.Length ?? 0) > OutlinerValueIndex.Name
                            ? Convert.ToString(item.Values[OutlinerValueIndex.Name])
                            : string.Empty;
                        var traceId = _commandInputBridge.TracePointer(
                            doc,
                            node.Id,
                            name,
                            commandInput,
                            node.Kind == OutlinerNodeKind.GroupSlice ? "group" : "object",
                            commandInputObjectIds.Count);
                        // With an active getter, the press becomes a pending pick. Capturing the
                        // mouse keeps the release coming to this tree, and OnTreeMouseUp submits
                        // the pick only if the release lands on the same row within the threshold.
                        // Without a getter, the status line is rebuilt with a note, and the press
                        // falls through to normal selection and drag handling.
                        if (commandInput.HasActiveGetter)
                        {
                            _commandInputPointerNode = node;
                            _commandInputPointerTraceId = traceId;
                            _dragStartPoint = e.Location;
                            _tree.CaptureMouse();
                            e.Handled = true;
                            return;
                        }

                        UpdateStatusText();
                        _status.Text += "  |  command input: no active GetObject";
                    }
                }
            }

            // A name-column press on a row with children is remembered. OnTreeMouseUp then applies
            // a deferred selection only if no expansion happened and a selection change was
            // deferred.
            if (cell.Column == _nameColumn && item.Children.Count > 0)
            {
                _potentialExpansionItem = item;
            }

            // Only layers, objects and group slices in the name column can become drag sources.
            // The drag itself starts in OnTreeMouseMove once the pointer leaves the threshold.
            if (cell.Column != _nameColumn
                || (node.Kind != OutlinerNodeKind.Layer
                    && node.Kind != OutlinerNodeKind.Object
                    && node.Kind != OutlinerNodeKind.GroupSlice))
            {
                return;
            }

            _dragSourceNode = node;
            _dragStartPoint = e.Location;
        }

        /// <summary>
        /// Each active mode consumes the event and returns, in the order pan, state gesture,
        /// reference pointer, hover, pending pick, blocked cell, drag. So one move drives at most
        /// one mode.
        /// </summary>
        private void OnTreeMouseMove(object sender, MouseEventArgs e)
        {
            if (_treePanActive)
            {
                if (!_treePanAdapter.HandlesPointerInput)
                {
                    ContinueTreePan(e.Location);
                }
                e.Handled = true;
                return;
            }

            // A move without the primary button means the button is no longer held, so the gesture
            // ends here instead of waiting for a release.
            if (_stateGesture != null)
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    ContinueStateGesture(e.Location);
                }
                else
                {
                    EndStateGesture();
                }
                e.Handled = true;
                return;
            }

            // The same rule applies to the reference pointer: losing the primary button cancels it
            // rather than completing it.
            if (_referencePointerNode != null)
            {
                if (e.Buttons == MouseButtons.Primary)
                {
                    ContinueReferencePointer(e.Location);
                }
                else
                {
                    CancelReferencePointer();
                }
                e.Handled = true;
                return;
            }

            // With no button held, the move only updates the hover cursor over object-reference
            // names.
            if (e.Buttons == MouseButtons.None)
            {
                UpdateLinkCursor(e.Location);
                return;
            }

            SetLinkCursor(false);
            if (_commandInputPointerNode != null && e.Buttons == MouseButtons.Primary)
            {
                // Leaving the threshold cancels the pending pick, so dragging from such a row
                // never submits it. The event stays handled, so no drag starts from this press.
                if (!IsWithinDragThreshold(e.Location))
                {
                    ClearCommandInputPointer();
                }
                e.Handled = true;
                return;
            }

            // While the pointer stays within the threshold, the event passes on unhandled. The
            // move that leaves the threshold drops the blocked press and is the only one marked
            // handled.
            if (_blockedPointerNode != null && e.Buttons == MouseButtons.Primary)
            {
                if (!IsWithinDragThreshold(e.Location))
                {
                    _blockedPointerNode = null;
                    _blockedPointerColumn = null;
                    e.Handled = true;
                }

                return;
            }

            if (_dragSourceNode == null || e.Buttons != MouseButtons.Primary || IsWithinDragThreshold(e.Location))
            {
                return;
            }

            // Without an editable document the source is cleared, so later moves do not retry the
            // drag.
            var doc = GetEditableDocument();
            if (doc == null)
            {
                _dragSourceNode = null;
                return;
            }

            var sourceNode = _dragSourceNode;
            // The expansion gesture is cleared as soon as a drag is attempted, so the release
            // cannot apply a deferred selection afterwards.
            ClearPotentialExpansionGesture();
            if (!IsDraggableNode(doc, sourceNode))
            {
                _dragSourceNode = null;
                return;
            }

            List<OutlinerNodeReference> draggedGroupNodes = null;
            List<Guid> nodeIds;
            // For group slices the selection is deduplicated by the pair of group Id and owner Id,
            // keeping the first row of each pair. If the source slice is not selected, only it is
            // dragged. One non-draggable slice aborts the whole drag instead of dragging a subset.
            if (sourceNode.Kind == OutlinerNodeKind.GroupSlice)
            {
                var selectedGroupNodes = _tree.SelectedItems.OfType<TreeGridItem>()
                    .Select(item => item.Tag as OutlinerNodeReference)
                    .Where(node => node != null && node.Kind == OutlinerNodeKind.GroupSlice)
                    .GroupBy(node => new OutlinerGroupSliceKey(node.Id, node.OwnerId))
                    .Select(group => group.First())
                    .ToList();
                if (!selectedGroupNodes.Any(node => node.Id == sourceNode.Id && node.OwnerId == sourceNode.OwnerId))
                {
                    selectedGroupNodes = new List<OutlinerNodeReference> { sourceNode };
                }
                if (selectedGroupNodes.Any(node => !IsDraggableNode(doc, node)))
                {
                    _dragSourceNode = null;
                    return;
                }
                draggedGroupNodes = selectedGroupNodes;
                nodeIds = selectedGroupNodes.Select(node => node.Id).Distinct().ToList();
            }
            else
            {
                // For other kinds, selected nodes of a different kind are ignored. An unselected
                // source drags alone, and any non-draggable node aborts the drag.
                var selectedNodes = _tree.SelectedItems.OfType<TreeGridItem>()
                    .Select(item => item.Tag as OutlinerNodeReference)
                    .Where(node => node != null && node.Kind == sourceNode.Kind)
                    .ToList();
                if (!selectedNodes.Any(node => node.Id == sourceNode.Id))
                {
                    selectedNodes = new List<OutlinerNodeReference> { sourceNode };
                }
                if (selectedNodes.Any(node => !IsDraggableNode(doc, node)))
                {
                    _dragSourceNode = null;
                    return;
                }
                nodeIds = selectedNodes.Select(node => node.Id).Distinct().ToList();
            }
            if (sourceNode.Kind == OutlinerNodeKind.Layer)
            {
                nodeIds = NormalizeDraggedLayerIds(doc, nodeIds);
            }

            // The drag set is kept in fields because the drag-over and drop handlers read
            // _draggedNodeKind and _draggedNodeIds, not the payload.
            _dragSourceNode = null;
            _draggedNodeKind = sourceNode.Kind;
            _draggedNodeIds = nodeIds;
            _draggedGroupNodes = sourceNode.Kind == OutlinerNodeKind.GroupSlice ? draggedGroupNodes : null;
            var dataType = sourceNode.Kind == OutlinerNodeKind.Object ? ObjectDragDataType
                : sourceNode.Kind == OutlinerNodeKind.Layer ? LayerDragDataType
                : GroupDragDataType;
            // Group slices are serialized as comma-separated "group:owner" pairs, and other kinds
            // as comma-joined IDs. For example, two slices of one group under two layers give two
            // pairs with the same first half. The same text is also stored under the kind-specific
            // data type.
            var data = new DataObject
            {
                Text = sourceNode.Kind == OutlinerNodeKind.GroupSlice
                    ? string.Join(",", draggedGroupNodes.Select(node => node.Id.ToString("D") + ":" + node.OwnerId.ToString("D")))
                    : string.Join(",", nodeIds)
            };
            data.SetString(data.Text, dataType);
            // If DoDragDrop throws, all gesture and drag state is cleared and the exception is
            // written to the command line instead of propagating.
            try
            {
                _tree.DoDragDrop(data, DragEffects.Move);
            }
            catch (Exception ex)
            {
                ClearDragState();
                RhinoApp.WriteLine("Object Outliner could not start drag:");
                RhinoApp.WriteLine(ex.ToString());
            }
            e.Handled = true;
        }

        /// <summary>
        /// During a pan, leaving the tree keeps the pan cursor.
        /// </summary>
        private void OnTreeMouseLeave(object sender, MouseEventArgs e)
        {
            if (!_treePanActive)
            {
                SetLinkCursor(false);
            }
        }

        /// <summary>
        /// Ignored while closing or when a pan is already active. _linkCursorActive is reset
        /// together with the cursor, so SetLinkCursor's unchanged-state check stays in step with
        /// what is shown.
        /// </summary>
        private void OnNativeTreePanStarted()
        {
            if (_isClosing || _treePanActive)
            {
                return;
            }

            _selectionEventGate.BeginUserInput();
            _linkCursorActive = false;
            _tree.Cursor = Cursors.Default;
            _treePanActive = true;
            SetTreePanCursor(true);
        }

        /// <summary>
        /// Ends only a pan that is active, so a repeated end notification is harmless.
        /// </summary>
        private void OnNativeTreePanEnded()
        {
            if (!_treePanActive)
            {
                return;
            }

            _treePanActive = false;
            SetTreePanCursor(false);
        }

        /// <summary>
        /// Refused while a pan runs or a name cell is being edited, or when the adapter declines.
        /// On success the screen start point is stored and the mouse captured, so later moves
        /// arrive even outside the tree.
        /// </summary>
        private bool BeginTreePan(PointF location)
        {
            if (_treePanActive || (_nameCell?.HasActiveEdit ?? false))
            {
                return false;
            }

            if (!_treePanAdapter.TryBegin())
            {
                return false;
            }

            _selectionEventGate.BeginUserInput();
            SetLinkCursor(false);
            _treePanActive = true;
            _treePanStartScreenPoint = _tree.PointToScreen(location);
            SetTreePanCursor(true);
            _tree.CaptureMouse();
            return true;
        }

        /// <summary>
        /// Pan gets the total displacement from the start, not a step. A start at (100,200) with
        /// the pointer now at (130,180) passes (30,-20).
        /// </summary>
        private void ContinueTreePan(PointF location)
        {
            if (!_treePanActive)
            {
                return;
            }

            var screenPoint = _tree.PointToScreen(location);
            _treePanAdapter.Pan(
                screenPoint.X - _treePanStartScreenPoint.X,
                screenPoint.Y - _treePanStartScreenPoint.Y);
        }

        /// <summary>
        /// Mouse capture is released only if it is still held, since the end can follow a capture
        /// that was already released.
        /// </summary>
        private void EndTreePan()
        {
            _treePanActive = false;
            _treePanAdapter.End();
            if (_tree.IsMouseCaptured)
            {
                _tree.ReleaseMouseCapture();
            }
            SetTreePanCursor(false);
        }

        /// <summary>
        /// When the adapter handles pointer input natively, it owns the pan cursor. This method
        /// only restores the default cursor when the pan ends.
        /// </summary>
        private void SetTreePanCursor(bool active)
        {
            if (_treePanAdapter.HandlesPointerInput)
            {
                if (!active)
                {
                    _tree.Cursor = Cursors.Default;
                }
                return;
            }
            _tree.Cursor = active ? Cursors.Move : Cursors.Default;
        }

        /// <summary>
        /// The link cursor shows only over the name cell of an available object reference, matching
        /// the rows where a press starts a reference pointer.
        /// </summary>
        private void UpdateLinkCursor(PointF location)
        {
            var cell = _tree.GetCellAt(location);
            var item = cell?.Item as TreeGridItem;
            var node = item?.Tag as OutlinerNodeReference;
            SetLinkCursor(cell != null && cell.Column == _nameColumn && node != null && node.IsObjectReference && !IsUnavailable(item));
        }

        /// <summary>
        /// Returns early when the state is unchanged, so hovering does not reset the cursor on
        /// every move.
        /// </summary>
        private void SetLinkCursor(bool active)
        {
            if (_linkCursorActive == active)
            {
                return;
            }
            _linkCursorActive = active;
            _tree.Cursor = active ? Cursors.Pointer : Cursors.Default;
        }

        /// <summary>
        /// Follows the same priority as the move handler. Only when no pan, state gesture,
        /// reference pointer or pick is active does the release handle blocked cells and the
        /// deferred selection.
        /// </summary>
        private void OnTreeMouseUp(object sender, MouseEventArgs e)
        {
            if (_treePanActive)
            {
                if (_treePanAdapter.HandlesPointerInput)
                {
                    e.Handled = true;
                    return;
                }

                EndTreePan();
                e.Handled = true;
                return;
            }

            if (_stateGesture != null)
            {
                EndStateGesture();
                e.Handled = true;
                return;
            }

            if (_referencePointerNode != null)
            {
                // Whether the Application modifier is held is passed on as a flag to
                // CompleteReferencePointer.
                CompleteReferencePointer(
                    e.Location,
                    e.Modifiers.HasFlag(Keys.Application));
                e.Handled = true;
                return;
            }

            // Copied into locals because ClearCommandInputPointer resets both fields before they
            // are used.
            var commandInputPointerNode = _commandInputPointerNode;
            var commandInputPointerTraceId = _commandInputPointerTraceId;
            if (commandInputPointerNode != null)
            {
                ClearCommandInputPointer();
                e.Handled = true;
                if (!IsWithinDragThreshold(e.Location))
                {
                    return;
                }
                var releasedCell = _tree.GetCellAt(e.Location);
                var releasedNode = (releasedCell?.Item as TreeGridItem)?.Tag as OutlinerNodeReference;
                // The pick counts only when released on the name cell of the same node, meaning
                // the same kind, Id and OwnerId. Otherwise the release is consumed and nothing is
                // submitted.
                if (releasedCell == null
                    || releasedCell.Column != _nameColumn
                    || releasedNode == null
                    || releasedNode.Kind != commandInputPointerNode.Kind
                    || releasedNode.Id != commandInputPointerNode.Id
                    || releasedNode.OwnerId != commandInputPointerNode.OwnerId)
                {
                    return;
                }
                AppendCommandInput(commandInputPointerNode, commandInputPointerTraceId);
                return;
            }

            // Evaluated before ClearPotentialExpansionGesture resets the flags it reads.
            var applyDeferredSelection = _potentialExpansionItem != null
                && !_potentialExpansionOccurred
                && _deferredPointerSelectionChange;
            ClearPotentialExpansionGesture();
            var blockedNode = _blockedPointerNode;
            var blockedColumn = _blockedPointerColumn;
            _dragSourceNode = null;
            _blockedPointerNode = null;
            _blockedPointerColumn = null;
            // The finally block applies the deferred selection on every return path, including the
            // early returns for blocked nodes.
            try
            {
                if (blockedNode == null)
                {
                    return;
                }
                e.Handled = true;
                if (!IsWithinDragThreshold(e.Location))
                {
                    return;
                }
                var releasedCell = _tree.GetCellAt(e.Location);
                var releasedNode = (releasedCell?.Item as TreeGridItem)?.Tag as OutlinerNodeReference;
                // The release must hit the same column, kind and Id as the press. Unlike the pick
                // check, OwnerId is not compared here.
                if (releasedCell == null
                    || releasedCell.Column != blockedColumn
                    || releasedNode == null
                    || releasedNode.Kind != blockedNode.Kind
                    || releasedNode.Id != blockedNode.Id)
                {
                    return;
                }
                var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
                if (doc == null)
                {
                    return;
                }
                // Favorite toggles are skipped while a command runs, while the other columns still
                // act.
                if (doc.IsCommandRunning && blockedColumn == _favoriteColumn)
                {
                    return;
                }
                if (blockedColumn == _visibilityColumn)
                {
                    ToggleVisibility(doc, blockedNode);
                }
                else if (blockedColumn == _lockColumn)
                {
                    ToggleLock(doc, blockedNode);
                }
                else if (blockedColumn == _favoriteColumn)
                {
                    ToggleFavorite(doc, blockedNode);
                }
                else if (blockedColumn == _currentColumn)
                {
                    SetCurrentLayer(doc, blockedNode);
                }
            }
            finally
            {
                if (applyDeferredSelection)
                {
                    ApplyTreeSelectionToDocument();
                }
            }
        }

        private void ClearPotentialExpansionGesture()
        {
            _potentialExpansionItem = null;
            _potentialExpansionOccurred = false;
            _deferredPointerSelectionChange = false;
        }

        /// <summary>
        /// Does nothing when no pick is pending, so it never releases mouse capture that belongs to
        /// a pan.
        /// </summary>
        private void ClearCommandInputPointer()
        {
            if (_commandInputPointerNode == null)
            {
                return;
            }

            _commandInputPointerNode = null;
            _commandInputPointerTraceId = 0;
            if (_tree.IsMouseCaptured)
            {
                _tree.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// A canonical object yields its own Id. A group slice known to the model yields its
        /// distinct non-empty member Ids, so members {A, A, Empty, B} give {A, B}. Anything else
        /// yields an empty list.
        /// </summary>
        private IList<Guid> GetCommandInputObjectIds(OutlinerNodeReference node)
        {
            if (node == null)
            {
                return Array.Empty<Guid>();
            }
            if (node.Kind == OutlinerNodeKind.Object && node.IsCanonical)
            {
                return new[] { node.Id };
            }
            if (node.Kind != OutlinerNodeKind.GroupSlice
                || _documentModel == null
                || !_documentModel.GroupsById.TryGetValue(node.Id, out var group))
            {
                return Array.Empty<Guid>();
            }
            return group.MemberIds.Where(id => id != Guid.Empty).Distinct().ToList();
        }

        /// <summary>
        /// Groups are submitted with Id, index and member IDs. Everything else submits the first
        /// ID, which is Guid.Empty when the list is empty, for example for a non-canonical object.
        /// </summary>
        private void AppendCommandInput(OutlinerNodeReference node, int traceId)
        {
            var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            var objectIds = GetCommandInputObjectIds(node);
            OutlinerCommandInputResult result;
            if (node != null
                && node.Kind == OutlinerNodeKind.GroupSlice
                && _documentModel != null
                && _documentModel.GroupsById.TryGetValue(node.Id, out var group))
            {
                result = _commandInputBridge.TrySubmitGroup(
                    doc,
                    group.Id,
                    group.Index,
                    objectIds,
                    traceId);
            }
            else
            {
                var objectId = objectIds.FirstOrDefault();
                result = _commandInputBridge.TrySubmit(doc, objectId, traceId);
            }

            if (result.Status != OutlinerCommandInputStatus.Dispatched)
            {
                UpdateStatusText();
                _status.Text += "  |  command input: " + result.Reason;
            }
            // The refresh and the focus change are posted to run after the current mouse-up
            // handling finishes. The _isClosing check covers a panel that closed in the meantime.
            Application.Instance.AsyncInvoke(() =>
            {
                if (_isClosing)
                {
                    return;
                }
                // A refused pick changed no selection, and a refresh would rebuild the status over
                // its reason.
                if (result.Status == OutlinerCommandInputStatus.Dispatched)
                {
                    QueueSelectionRefresh();
                }
                var outlinerDoc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
                if (outlinerDoc != null)
                {
                    RhinoApp.SetFocusToMainWindow(outlinerDoc);
                }
            });
        }

        /// <summary>
        /// Items match when they are the same reference, including two nulls, or when their tags
        /// agree on kind, Id and OwnerId.
        /// </summary>
        private static bool IsSameTreeNode(TreeGridItem first, TreeGridItem second)
        {
            if (ReferenceEquals(first, second))
            {
                return true;
            }

            var firstNode = first?.Tag as OutlinerNodeReference;
            var secondNode = second?.Tag as OutlinerNodeReference;
            return firstNode != null
                && secondNode != null
                && firstNode.Kind == secondNode.Kind
                && firstNode.Id == secondNode.Id
                && firstNode.OwnerId == secondNode.OwnerId;
        }

        /// <summary>
        /// Both axes must stay strictly under DragThreshold. With a threshold of 4 and a start at
        /// (10,10), (13,13) is within it and (14,10) is outside.
        /// </summary>
        private bool IsWithinDragThreshold(PointF location)
        {
            return Math.Abs(location.X - _dragStartPoint.X) < DragThreshold
                && Math.Abs(location.Y - _dragStartPoint.Y) < DragThreshold;
        }

        /// <summary>
        /// The target is recomputed on every drag-over. The hover highlight is cleared whenever the
        /// target cannot accept the drop.
        /// </summary>
        private void OnTreeDragOver(object sender, DragEventArgs e)
        {
            var doc = GetEditableDocument();
            var dropTarget = GetDropTarget(e, doc);
            var canDrop = CanDrop(doc, dropTarget);
            e.Effects = canDrop ? DragEffects.Move : DragEffects.None;
            UpdateDragHover(canDrop ? dropTarget : null);
        }

        /// <summary>
        /// The drop checks CanDrop again because the document or target may have changed since the
        /// last drag-over. Object and Layer kinds have their own move methods, and every other kind
        /// goes to MoveDraggedGroup.
        /// </summary>
        private void OnTreeDragDrop(object sender, DragEventArgs e)
        {
            var doc = GetEditableDocument();
            var dropTarget = GetDropTarget(e, doc);
            if (!CanDrop(doc, dropTarget))
            {
                e.Effects = DragEffects.None;
                return;
            }

            var moved = _draggedNodeKind == OutlinerNodeKind.Object
                ? MoveDraggedObjects(doc, dropTarget)
                : _draggedNodeKind == OutlinerNodeKind.Layer
                    ? MoveDraggedLayers(doc, dropTarget)
                    : MoveDraggedGroup(doc, dropTarget);
            e.Effects = moved ? DragEffects.Move : DragEffects.None;
        }

        private void OnTreeDragEnd(object sender, DragEventArgs e)
        {
            ClearDragState();
        }

        /// <summary>
        /// Resets every gesture field, the drag set and the hover timer, so the next press starts
        /// from a blank state.
        /// </summary>
        private void ClearDragState()
        {
            EndStateGesture();
            CancelReferencePointer();
            ClearPotentialExpansionGesture();
            ClearCommandInputPointer();
            _dragSourceNode = null;
            _blockedPointerNode = null;
            _blockedPointerColumn = null;
            _draggedNodeKind = null;
            _draggedNodeIds = null;
            _draggedGroupNodes = null;
            _dragHoverLayerId = Guid.Empty;
            _dragHoverStartedAt = DateTime.MinValue;
        }

        /// <summary>
        /// Objects must exist and be neither deleted, a reference, nor unavailable. Layers must
        /// exist and be neither deleted nor a reference. Group slices must be editable, and every
        /// other kind is refused.
        /// </summary>
        private bool IsDraggableNode(RhinoDoc doc, OutlinerNodeReference node)
        {
            if (node.Kind == OutlinerNodeKind.Object)
            {
                var rhinoObject = doc.Objects.FindId(node.Id);
                return rhinoObject != null
                    && !rhinoObject.IsDeleted
                    && !rhinoObject.IsReference
                    && !IsObjectUnavailable(doc, rhinoObject);
            }

            if (node.Kind == OutlinerNodeKind.GroupSlice)
            {
                return IsEditableGroupSlice(doc, node);
            }

            if (node.Kind != OutlinerNodeKind.Layer)
            {
                return false;
            }

            var layer = doc.Layers.FindId(node.Id);
            return layer != null && !layer.IsDeleted && !layer.IsReference;
        }

        /// <summary>
        /// True only for an editable slice whose members all exist live and are not references, and
        /// whose members in the model all sit on one layer, the owner layer. Members missing from
        /// the model objects are left out of the layer set but still checked in the document.
        /// </summary>
        private bool IsSingleLayerGroupSlice(RhinoDoc doc, OutlinerNodeReference node)
        {
            if (!IsEditableGroupSlice(doc, node))
            {
                return false;
            }

            var group = _documentModel.Groups.FirstOrDefault(item => item.Id == node.Id);
            var objectsById = _documentModel.Objects.ToDictionary(item => item.Id);
            var memberLayerIds = group.MemberIds
                .Where(objectsById.ContainsKey)
                .Select(id => objectsById[id].LayerId)
                .Distinct()
                .ToList();
            return group.MemberIds.All(id =>
                {
                    var member = doc.Objects.FindId(id);
                    return member != null && !member.IsDeleted && !member.IsReference;
                })
                && memberLayerIds.Count == 1
                && memberLayerIds[0] == node.OwnerId;
        }
    }
}
