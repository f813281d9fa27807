/*
 * Connects the outliner tree's selection, click, keyboard, name-edit and expansion events to the
 * Rhino document. A tree selection change goes from OnTreeSelectionChanged to
 * ApplyTreeSelectionToDocument, which turns rows into object ids, expanding group slices into
 * their selectable members, and records layer choices. It then pushes the ids through the
 * selection controller and re-syncs the tree from the document. Name edits are scheduled with
 * AsyncInvoke under a generation counter, and every start or commit finds its row again in the
 * current snapshot through a NameEditTarget. Expansions are bracketed by the selection event gate,
 * so selection changes they cause are held back until the gate releases them two UI-loop turns
 * later. The shared flags _projectingTree, _revealInProgress and _isClosing keep tree writes made
 * by the panel itself from being taken as user actions.
 */
using System.Runtime.InteropServices;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.UI;
namespace ObjectManager;

public sealed partial class ObjectOutlinerPanel : Panel, IPanel
{
  /// <summary>
  /// When the gate is suppressing tree selection, the change came from the panel's own tree writes,
  /// so it is only counted. A pending potential expansion item defers the push by setting
  /// _deferredPointerSelectionChange, and OnTreeExpansionChanged clears that flag if the item
  /// really expanded.
  /// </summary>
  private void OnTreeSelectionChanged(object sender, EventArgs e)
  {
    if (_selectionEventGate.SuppressTreeSelection)
    {
      _programmaticSelectionEventCount++;
      return;
    }

    UpdateToolbarButtonState();
    if (_commandInputPointerNode is not null || _revealInProgress || _snapshot is null)
      return;

    if (_potentialExpansionItem is not null)
    {
      _deferredPointerSelectionChange = true;
      return;
    }

    ApplyTreeSelectionToDocument();
  }

  /// <summary>
  /// The guards are checked here again rather than left to the caller. The method returns early,
  /// queuing a selection refresh, whenever the tree cannot be turned into a document selection as
  /// it stands.
  /// </summary>
  private void ApplyTreeSelectionToDocument()
  {
    if (_selectionEventGate.SuppressTreeSelection || _revealInProgress || _snapshot is null)
      return;

    RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
    if (doc is null)
      return;
    // While a command runs, the document selection is left alone and a selection refresh is queued
    // instead.
    if (doc.IsCommandRunning)
    {
      QueueSelectionRefresh();
      return;
    }

    List<TreeGridItem> selectedItems = [.. _tree.SelectedItems.OfType<TreeGridItem>()];
    TreeGridItem? primarySelected = _tree.SelectedItem as TreeGridItem;
    // Rows missing from the current snapshot belong to an older projection. They are not applied,
    // and a refresh is queued instead.
    if (selectedItems.Any(item => !_snapshot.Contains(item))
        || primarySelected is not null && !_snapshot.Contains(primarySelected))
    {
      QueueSelectionRefresh();
      return;
    }

    // The focused row becomes the name-edit target even if the rest of the selection is then
    // rejected, so that Enter in OnTreeKeyDown can still rename it.
    NameEditTarget? selectedTarget = NameEditTarget.FromItem(primarySelected);
    if (selectedTarget is not null)
      _primaryNameEditTarget = selectedTarget;

    // Any unavailable row cancels the push, and the tree selection is re-synced from the document
    // instead.
    if (selectedItems.Any(IsUnavailable))
    {
      SynchronizeSelectionFromDocument();
      return;
    }

    // Rows whose Tag is not an OutlinerNodeReference are dropped here, which is what the
    // null-forgiving operators below rely on.
    List<OutlinerNodeReference?> selectedNodes = [.. selectedItems.Select(item => item.Tag as OutlinerNodeReference)
      .Where(item => item is not null)];
    // Read-only relationship rows and deferred-object placeholders have no model selection of
    // their own, so any selection that includes them is discarded by resyncing; the rows rendered
    // last no longer match the tree, so the resync writes it again.
    if (selectedNodes.Any(item => item!.IsReadOnlyRelationship
        || item.Kind == OutlinerNodeKind.DeferredLayerObjects))
    {
      _renderedSelectedRowsValid = false;
      QueueSelectionRefresh();
      return;
    }
    // Distinct keeps an object id once when the same object appears on more than one row.
    List<Guid> selectedObjectIds = [.. selectedNodes
      .Where(item => item!.Kind == OutlinerNodeKind.Object)
      .Select(item => item!.Id)
      .Distinct()];

    // Each selected group adds its selectable member ids, and the Contains check keeps first-seen
    // order without duplicates. For example, objects [A] plus a group with members [A, B] give [A,
    // B].
    foreach (Guid groupId in selectedNodes
      .Where(item => item!.Kind == OutlinerNodeKind.GroupSlice)
      .Select(item => item!.Id)
      .Distinct()
      .ToList())
    {
      foreach (Guid id in _selectionController.GetSelectableIds(doc, GetGroupMemberIds(groupId)))
      {
        if (!selectedObjectIds.Contains(id))
          selectedObjectIds.Add(id);
      }
    }

    // The set is rebuilt on every push, including the layer-only return below, so it holds only
    // the layers in this selection.
    _selectedLayerIds.Clear();
    foreach (OutlinerNodeReference? item in selectedNodes.Where(item => item!.Kind == OutlinerNodeKind.Layer))
      _selectedLayerIds.Add(item!.Id);
    // The focused row wins when it is a layer, otherwise the last selected layer row does. For
    // example, rows L1 and L2 with an object focused make L2 primary; with no layer selected,
    // _primaryLayerId keeps its old value.
    OutlinerNodeReference? selectedReference = primarySelected?.Tag as OutlinerNodeReference;
    OutlinerNodeReference? primaryLayer = selectedReference is not null
      && selectedReference.Kind == OutlinerNodeKind.Layer
      ? selectedReference
      : selectedNodes.LastOrDefault(item => item!.Kind == OutlinerNodeKind.Layer);
    if (primaryLayer is not null)
      _primaryLayerId = primaryLayer.Id;

    // Selecting only layers records the layer choice but must not clear the model selection, so
    // only the tree is refreshed, written again in full.
    if (selectedObjectIds.Count == 0 && selectedNodes.Any(item => item!.Kind == OutlinerNodeKind.Layer))
    {
      _renderedSelectedRowsValid = false;
      QueueSelectionRefresh();
      return;
    }

    // The selection is pushed first and then read back, so the tree shows what the document
    // actually accepted.
    ApplyDocumentSelection(doc, selectedObjectIds);
    SynchronizeSelectionFromDocument();
  }

  /// <summary>
  /// _syncingDocumentSelection is raised only for the controller call and is lowered in finally
  /// even if Apply throws. Views are redrawn only when the controller reports a change. The method
  /// returns FullyApplied, or false for a null document.
  /// </summary>
  private bool ApplyDocumentSelection(RhinoDoc doc, IEnumerable<Guid> objectIds)
  {
    if (doc is null)
      return false;
    _syncingDocumentSelection = true;
    OutlinerSelectionResult result;
    try
    {
      result = _selectionController.Apply(doc, objectIds);
      if (result.Changed)
        doc.Views.Redraw();
    }
    finally
    {
      _syncingDocumentSelection = false;
    }
    return result.FullyApplied;
  }

  /// <summary>
  /// Narrows the ids to those the controller reports as selectable before applying them, and
  /// ignores the result.
  /// </summary>
  private void RestoreSelectableDocumentSelection(RhinoDoc doc, IEnumerable<Guid> objectIds)
  {
    ApplyDocumentSelection(doc, _selectionController.GetSelectableIds(doc, objectIds));
  }

  /// <summary>
  /// Handles primary-button clicks. The cell comes from a hit test, with the event's column and
  /// item as fallback. The name-edit target is updated before any document check. Only layer rows
  /// reach the column actions at the end; other kinds stop after the checks.
  /// </summary>
  private void OnTreeCellClick(object sender, GridCellMouseEventArgs e)
  {
    if (e.Buttons != MouseButtons.Primary)
      return;

    TreeGridCell? cell = _tree.GetCellAt(e.Location);
    GridColumn? column = cell?.Column ?? e.GridColumn;
    TreeGridItem? item = (cell?.Item as TreeGridItem) ?? (e.Item as TreeGridItem);
    if (item?.Tag is not OutlinerNodeReference node)
      return;

    _primaryNameEditTarget = NameEditTarget.FromNode(node);
    RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
    if (doc is null)
      return;

    if (IsStateGestureTarget(column, node))
      return;

    // Setting the current layer is the only column action let through while a command runs.
    bool currentColumnDuringCommand = ReferenceEquals(column, _currentColumn)
      && node.Kind == OutlinerNodeKind.Layer;
    if (doc.IsCommandRunning && !currentColumnDuringCommand)
      return;
    if (node.IsReadOnlyRelationship)
      return;
    if (node.Kind == OutlinerNodeKind.Object && IsUnavailable(item))
      return;

    if (node.Kind == OutlinerNodeKind.Layer && ReferenceEquals(column, _colorColumn))
      ChooseLayerColor(doc, node, false);
    else if (node.Kind == OutlinerNodeKind.Layer && ReferenceEquals(column, _materialColumn))
      ChooseLayerMaterial(doc, node);
    else if (node.Kind == OutlinerNodeKind.Layer && ReferenceEquals(column, _linetypeColumn))
      ChooseLayerLinetype(doc, node, e.Location);
    else if (node.Kind == OutlinerNodeKind.Layer && ReferenceEquals(column, _plotColorColumn))
      ChooseLayerColor(doc, node, true);
    else if (node.Kind == OutlinerNodeKind.Layer && ReferenceEquals(column, _plotWeightColumn))
      ChooseLayerPlotWeight(doc, node);
    else if (node.Kind == OutlinerNodeKind.Layer && ReferenceEquals(column, _sectionStyleColumn))
      ShowSectionStyleMenu(doc, node, e.Location);
    else if (node.Kind == OutlinerNodeKind.Layer && ReferenceEquals(column, _currentColumn))
      SetCurrentLayer(doc, node);
  }

  /// <summary>
  /// A double-click starts a rename only in the name column and only when the custom name cell
  /// exists. It is marked handled only if BeginNameEdit scheduled the edit.
  /// </summary>
  private void OnTreeCellDoubleClick(object sender, GridCellMouseEventArgs e)
  {
    if (e.Buttons != MouseButtons.Primary)
      return;
    if (_nameCell is null)
      return;

    TreeGridCell? cell = _tree.GetCellAt(e.Location);
    TreeGridItem? item = (cell?.Item as TreeGridItem) ?? (e.Item as TreeGridItem);
    if (cell is null || !ReferenceEquals(cell.Column, _nameColumn) || item is null)
      return;

    if (BeginNameEdit(item))
      e.Handled = true;
  }

  private void OnTreeKeyDown(object sender, KeyEventArgs e)
  {
    // Enter or Escape that the name cell is using for composition is left entirely to it.
    if ((e.Key == Keys.Enter || e.Key == Keys.Escape) && _nameCell is not null && _nameCell.IsHandlingCompositionCommandKey)
      return;

    // Outside an active edit, every key is reported to the gate as user input, and Left or Right
    // may start expansion suppression.
    if (_nameCell is null || !_nameCell.HasActiveEdit)
    {
      _selectionEventGate.BeginUserInput();
      BeginKeyboardExpansionSuppression(e.Key);
    }

    if ((e.Key == Keys.Enter || e.Key == Keys.Escape) && _nameCell is not null)
    {
      // A key the cell is already handling as an edit command is marked handled even with no
      // active edit, so it does not also start a new rename below.
      if (_nameCell.IsHandlingEditCommandKey || _nameCell.HasActiveEdit)
      {
        if (_nameCell.HasActiveEdit)
        {
          if (e.Key == Keys.Enter)
            _nameCell.CommitActiveEdit();
          else
            _nameCell.CancelActiveEdit();
        }
        e.Handled = true;
        return;
      }
    }
    if (e.Key != Keys.Enter || _nameCell is not null && _nameCell.HasActiveEdit)
      return;

    HashSet<TreeGridItem> selectedItems = [.. _tree.SelectedItems.OfType<TreeGridItem>()];
    // The remembered target is preferred only while its row is still selected; otherwise the
    // focused row is renamed.
    TreeGridItem? item = ResolveNameEditItem(_primaryNameEditTarget);
    if (item is null || !selectedItems.Contains(item))
      item = _tree.SelectedItem as TreeGridItem;
    if (item is not null && BeginNameEdit(item))
      e.Handled = true;
  }

  /// <summary>
  /// This is the built-in grid editor path, used only when there is no custom name cell. The edited
  /// text is read back from the row's Name value.
  /// </summary>
  private void OnTreeCellEdited(object sender, GridViewCellEventArgs e)
  {
    if (_nameCell is not null || !ReferenceEquals(e.GridColumn, _nameColumn))
      return;

    TreeGridItem? item = e.Item as TreeGridItem;
    CommitNameEdit(item, item is null ? null : Convert.ToString(item.Values[OutlinerValueIndex.Name]));
  }

  private void OnNameCellEditCommitted(object sender, OutlinerNameEditEventArgs e)
  {
    // The target recorded when the edit began takes priority over the event's item, which serves
    // as the fallback.
    CommitNameEdit(_activeNameEditTarget, e.Item, e.Text);
    _activeNameEditTarget = null;
  }

  private void OnNameCellEditEnded(object? sender, EventArgs e)
  {
    _activeNameEditTarget = null;
    QueueSelectionRefresh();
  }

  private void CommitNameEdit(TreeGridItem? item, string? requestedName)
  {
    CommitNameEdit(NameEditTarget.FromItem(item), item, requestedName);
  }

  /// <summary>
  /// The row is looked up again because the snapshot may have been replaced during the edit.
  /// Non-canonical rows other than group slices are not renamed; a tree refresh is queued instead.
  /// The name is trimmed, and null passes through to the rename methods.
  /// </summary>
  private void CommitNameEdit(NameEditTarget? target, TreeGridItem? fallbackItem, string? requestedName)
  {
    TreeGridItem? item = ResolveNameEditItem(target) ?? fallbackItem;
    if (item?.Tag is not OutlinerNodeReference node)
      return;
    RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
    if (doc is null || doc.IsCommandRunning)
      return;
    if (!node.IsCanonical && node.Kind != OutlinerNodeKind.GroupSlice)
    {
      QueueTreeRefresh();
      return;
    }

    string? name = requestedName?.Trim();
    if (node.Kind == OutlinerNodeKind.Layer)
      RenameLayer(doc, item!, node, name);
    else if (node.Kind == OutlinerNodeKind.Object)
      RenameObject(doc, item!, node, name);
    else if (node.Kind == OutlinerNodeKind.GroupSlice)
      RenameGroup(doc, item!, node, name);
  }

  /// <summary>
  /// The edit is checked now but started on a later UI-loop turn. Each call bumps
  /// _nameEditGeneration, so only the newest request runs. For example, with requests 5 and 6
  /// queued, the callback carrying 5 returns. The method returns true once the edit is scheduled,
  /// not once it has begun.
  /// </summary>
  private bool BeginNameEdit(TreeGridItem item)
  {
    if (item.Tag is not OutlinerNodeReference node)
      return false;
    RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
    if (doc is null || doc.IsCommandRunning || (node.Kind == OutlinerNodeKind.Object && IsUnavailable(item))
      || (!node.IsCanonical && node.Kind != OutlinerNodeKind.GroupSlice))
      return false;
    NameEditTarget? target = NameEditTarget.FromNode(node);
    if (target is null)
      return false;
    int generation = ++_nameEditGeneration;
    Application.Instance.AsyncInvoke(() =>
    {
      if (_isClosing || generation != _nameEditGeneration)
        return;
      TreeGridItem? actionItem = ResolveNameEditItem(target);
      if (actionItem is not null)
        BeginResolvedNameEdit(actionItem, target);
    });
    return true;
  }

  private bool BeginResolvedNameEdit(TreeGridItem item, NameEditTarget target)
  {
    if (item.Tag is not OutlinerNodeReference node)
      return false;
    RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
    // The same checks are repeated because the document or row may have changed since the edit was
    // scheduled.
    if (doc is null || doc.IsCommandRunning || (node.Kind == OutlinerNodeKind.Object && IsUnavailable(item))
      || (!node.IsCanonical && node.Kind != OutlinerNodeKind.GroupSlice))
      return false;

    // A group slice edits the group's model name, not the text shown on its row.
    string? value = node.Kind == OutlinerNodeKind.GroupSlice
      ? _documentModel?.Groups.FirstOrDefault(candidate => candidate.Id == node.Id)?.Name
      : Convert.ToString(item.Values[OutlinerValueIndex.Name]);
    if (_nameCell is not null)
    {
      bool began = _nameCell.TryBeginEdit(item, value ?? string.Empty);
      if (began)
        _activeNameEditTarget = target;
      return began;
    }
    if (_snapshot is null)
      return false;
    // The built-in editor needs a flat row index, so the item's position among the visible items
    // is used. A row that is not visible gives -1, and no edit starts.
    List<TreeGridItem> visibleItems = [];
    AddVisibleItems(_snapshot.Roots, visibleItems);
    int row = visibleItems.IndexOf(item);
    if (row < 0)
      return false;
    _tree.BeginEdit(row, 0);
    return true;
  }
  /// <summary>
  /// Looks the target up in the snapshot's per-kind maps. Group slices are keyed by group id and
  /// owner id together. Any other kind, or no match, gives null.
  /// </summary>
  private TreeGridItem? ResolveNameEditItem(NameEditTarget? target)
  {
    if (target is null || _snapshot is null)
      return null;
    if (target.Kind == OutlinerNodeKind.Layer)
    {
      _snapshot.LayerItems.TryGetValue(target.Id, out TreeGridItem? layerItem);
      return layerItem;
    }
    if (target.Kind == OutlinerNodeKind.Object)
    {
      _snapshot.ObjectItems.TryGetValue(target.Id, out TreeGridItem? objectItem);
      return objectItem;
    }
    if (target.Kind == OutlinerNodeKind.GroupSlice)
    {
      _snapshot.GroupSliceItems.TryGetValue(new OutlinerGroupSliceKey(target.Id, target.OwnerId), out TreeGridItem? sliceItem);
      return sliceItem;
    }
    return null;
  }

  /// <summary>
  /// Built-in editor only: before a group slice is edited, its Name value is set to the group's
  /// model name, so the editor starts from that text.
  /// </summary>
  private void OnTreeCellEditing(object sender, GridViewCellEventArgs e)
  {
    if (_nameCell is not null || !ReferenceEquals(e.GridColumn, _nameColumn))
      return;

    TreeGridItem? item = e.Item as TreeGridItem;
    if (item?.Tag is not OutlinerNodeReference node || node.Kind != OutlinerNodeKind.GroupSlice)
      return;

    OutlinerGroupModel? group = _documentModel?.Groups.FirstOrDefault(candidate => candidate.Id == node.Id);
    if (group is not null)
      item.SetValue(OutlinerValueIndex.Name, group.Name);
  }

  private void OnTreeExpansionStarting(object sender, TreeGridViewItemCancelEventArgs e)
  {
    // Expansions caused by projection, reveal or closing do not start suppression; only the
    // remaining ones do.
    if (_projectingTree || _revealInProgress || _isClosing)
      return;
    BeginExpansionSelectionSuppression();
  }

  private void BeginKeyboardExpansionSuppression(Keys key)
  {
    if (key != Keys.Left && key != Keys.Right)
      return;

    TreeGridItem? item = _tree.SelectedItem as TreeGridItem;
    if (item is null || item.Children.Count == 0)
      return;

    // Left collapses and Right expands, so suppression starts only when the key would toggle the
    // focused parent row. For example, Right on a row that is already expanded does nothing here.
    bool togglesExpansion = (key == Keys.Left && item.Expanded)
      || (key == Keys.Right && !item.Expanded);
    if (togglesExpansion)
      BeginExpansionSelectionSuppression();
  }

  /// <summary>
  /// Opens an expansion generation in the gate and releases it after two nested AsyncInvoke turns
  /// rather than one.
  /// </summary>
  private void BeginExpansionSelectionSuppression()
  {
    int generation = _selectionEventGate.BeginExpansion();
    Application.Instance.AsyncInvoke(() =>
    {
      Application.Instance.AsyncInvoke(() => ReleaseExpansionSelectionSuppression(generation));
    });
  }

  private void OnTreeExpansionChanged(object sender, TreeGridViewItemEventArgs e)
  {
    TreeGridItem? item = e.Item as TreeGridItem;
    OutlinerNodeReference? node = item?.Tag as OutlinerNodeReference;
    // The expansion the pointer handling was waiting for did happen, so the deferred selection
    // push is dropped.
    if (IsSameTreeNode(_potentialExpansionItem, item))
    {
      _potentialExpansionOccurred = true;
      _deferredPointerSelectionChange = false;
    }
    InvalidateVisibleSelectionRows();
    if (!_projectingTree && node is not null)
    {
      // Layer and group expansion is stored only outside search and reveal views, while object
      // expansion is stored in every view.
      if (!_viewState.HasSearch && !_viewState.HasReveal && node.Kind == OutlinerNodeKind.Layer)
      {
        _layerExpansionState[node.Id] = item!.Expanded;
        OutlinerLayerModel? layer = _documentModel?.Layers.FirstOrDefault(candidate => candidate.Id == node.Id);
        // In a deferred large document, a layer's objects are loaded on its first expansion only.
        // HashSet.Add returns false after that, so the refresh is queued once per layer index.
        if (_largeDocumentDeferred && item!.Expanded && layer is not null && layer.HasDeferredObjects
          && _loadedLargeLayerIndices.Add(node.LayerIndex))
        {
          _status.Text = OutlinerStrings.LoadingLayerObjects;
          QueueTreeRefresh();
        }
      }
      else if (!_viewState.HasSearch && !_viewState.HasReveal && node.Kind == OutlinerNodeKind.GroupSlice)
      {
        SetGroupExpansionState(new OutlinerGroupSliceKey(node.Id, node.OwnerId), item!.Expanded);
        CaptureWorkspaceState();
      }
      else if (node.Kind == OutlinerNodeKind.Object)
      {
        _historyExpansionState[node.Id] = item!.Expanded;
        CaptureWorkspaceState();
        // Expanding a block instance schedules a refresh of its relationship children.
        if (_documentModel?.ObjectsById.TryGetValue(node.Id, out OutlinerObjectModel? model) == true
          && model.BlockDefinitionId != Guid.Empty)
          QueueBlockExpansionRefresh(node.Id, item);
      }
    }
    if (!_projectingTree && !_revealInProgress)
      QueueSelectionRefresh();
  }

  private void ReleaseExpansionSelectionSuppression(int generation)
  {
    // Only the generation the gate reports as completed re-syncs the selection; stale generations
    // are ignored.
    if (_isClosing || !_selectionEventGate.CompleteExpansion(generation))
      return;
    SynchronizeSelectionFromDocument();
  }

  /// <summary>
  /// A collapsed item is removed from the pending set. Expanded items are collected by object id,
  /// and a single refresh is scheduled two turns later however many expand in between.
  /// </summary>
  private void QueueBlockExpansionRefresh(Guid objectId, TreeGridItem item)
  {
    if (!item.Expanded)
    {
      _pendingBlockExpansionItems.Remove(objectId);
      return;
    }

    _pendingBlockExpansionItems[objectId] = item;
    if (_blockExpansionRefreshQueued)
      return;

    _blockExpansionRefreshQueued = true;
    Application.Instance.AsyncInvoke(() =>
    {
      Application.Instance.AsyncInvoke(RefreshPendingBlockExpansions);
    });
  }

  private void RefreshPendingBlockExpansions()
  {
    // The flag and the pending set are reset before any early return, so later expansions can
    // schedule a new refresh.
    _blockExpansionRefreshQueued = false;
    KeyValuePair<Guid, TreeGridItem>[] items = [.. _pendingBlockExpansionItems];
    _pendingBlockExpansionItems.Clear();
    if (_isClosing || !_isPanelVisible || _snapshot is null || _documentModel is null || _treeRefreshQueued)
      return;

    // An entry is kept only if it is still expanded, is still the same row object in the current
    // snapshot, and its object still exists in the model.
    List<Guid> objectIds = [.. items
      .Where(entry => entry.Value.Expanded
        && _snapshot.ObjectItems.TryGetValue(entry.Key, out TreeGridItem? current)
        && ReferenceEquals(current, entry.Value)
        && _documentModel.ObjectsById.ContainsKey(entry.Key))
      .Select(entry => entry.Key)];
    if (objectIds.Count == 0)
      return;
    // In compact history the whole projection is rebuilt once instead of once per object.
    if (_viewState.CompactHistory)
    {
      RefreshProjection();
      return;
    }
    foreach (Guid objectId in objectIds)
      RefreshObjectRelationships(objectId);
  }

  private void CancelExpansionSelectionProtection()
  {
    _selectionEventGate.CancelExpansion();
  }

  /// <summary>
  /// Rebuilds one object's relationship children in place: the old descendants are unregistered,
  /// the relationships are applied again, the new descendants are registered, and the row is
  /// reloaded. _projectingTree is set during this, and cleared in finally, so expansion events from
  /// the reload are not stored as user state.
  /// </summary>
  private void RefreshObjectRelationships(Guid objectId)
  {
    if (_viewState.CompactHistory)
    {
      RefreshProjection();
      return;
    }
    if (_documentModel is null || _snapshot is null
      || !_documentModel.ObjectsById.TryGetValue(objectId, out OutlinerObjectModel? objectModel)
      || !_snapshot.ObjectItems.TryGetValue(objectId, out TreeGridItem? objectItem))
      return;

    _projectingTree = true;
    try
    {
      RunProgrammaticTreeMutation(() =>
      {
        _snapshot.UnregisterDescendants(objectItem);
        OutlinerTreeProjector.ApplyObjectRelationships(objectItem, objectModel, _documentModel, _icons,
          _historyExpansionState, null);
        _snapshot.RegisterDescendants(objectItem);
        _tree.ReloadItem(objectItem, true);
      }, false);
    }
    finally
    {
      _projectingTree = false;
    }
  }
}
