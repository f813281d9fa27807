/*
 * Handles three jobs for the outliner panel: group membership and selection queries, visible-row
 * maps built from the tree snapshot, and "reveal" navigation that selects an object, expands every
 * layer, group slice and parent object item above it, and scrolls to it. Reveal runs over two
 * deferred UI passes, and a generation counter lets any newer or cancelled reveal abandon the
 * older callbacks. The rest covers the pending name edit after a layer is created, and visibility
 * and lock toggles for layers, group slices and single objects. It also opens the color, material,
 * linetype and plot-weight choosers for layers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;

namespace ObjectManager;

public sealed partial class ObjectOutlinerPanel
{
  /// <summary>
  /// Returns the stored member list as is, without the availability filtering that IsGroupSelected
  /// applies, and returns an empty sequence when there is no model or the group is unknown.
  /// </summary>
  private IEnumerable<Guid> GetGroupMemberIds(Guid groupId)
  {
    if (_documentModel is null)
    {
      return Enumerable.Empty<Guid>();
    }

    return _documentModel.GroupsById.TryGetValue(groupId, out var group)
      ? group.MemberIds
      : Enumerable.Empty<Guid>();
  }

  /// <summary>
  /// True only when at least one member is available and every available member is selected.
  /// Example: members A (selected) and B (unavailable) give true, while a group whose members are
  /// all unavailable gives false.
  /// </summary>
  private bool IsGroupSelected(Guid groupId)
  {
    if (_documentModel is null || !_documentModel.GroupsById.TryGetValue(groupId, out var group))
    {
      return false;
    }

    var hasMembers = false;
    foreach (var memberId in group.MemberIds)
    {
      if (!_documentModel.ObjectsById.TryGetValue(memberId, out var member) || member.IsUnavailable)
      {
        continue;
      }

      hasMembers = true;
      if (!_selectedObjectIds.Contains(memberId))
      {
        return false;
      }
    }

    return hasMembers;
  }

  /// <summary>
  /// Depth-first preorder walk that enters only expanded items, so the list order matches on-screen
  /// row order. A child that is not a TreeGridItem is skipped together with its subtree.
  /// </summary>
  private static void AddVisibleItems(
    TreeGridItemCollection items,
    ICollection<TreeGridItem> visibleItems)
  {
    foreach (ITreeGridItem itemValue in items)
    {
      if (itemValue is not TreeGridItem item)
      {
        continue;
      }

      visibleItems.Add(item);
      if (item.Expanded)
      {
        AddVisibleItems(item.Children, visibleItems);
      }
    }
  }

  /// <summary>
  /// Marks the row maps dirty so EnsureVisibleSelectionRows rebuilds them on next use. It also
  /// drops the cached rendered-selection rows.
  /// </summary>
  private void InvalidateVisibleSelectionRows()
  {
    _visibleSelectionRowsDirty = true;
    _visibleObjectRows.Clear();
    _visibleLayerRows.Clear();
    _visibleGroupRows.Clear();
    _visibleTreeItems.Clear();
    _visibleRows.Clear();
    _renderedSelectedRows.Clear();
    _renderedSelectedRowsValid = false;
    // Clears the collapsed-selection value on items that were flagged as holding it, before the row
    // maps are rebuilt.
    foreach (var item in _collapsedSelectionIndicatorItems)
    {
      // Clears the collapsed-selection value on each flagged item.
      item.SetValue(OutlinerValueIndex.ContainsSelectedDescendant, false);
    }
    _collapsedSelectionIndicatorItems.Clear();
  }

  /// <summary>
  /// Rebuilds lazily. With no snapshot the maps stay dirty and are rebuilt once a snapshot exists.
  /// </summary>
  private void EnsureVisibleSelectionRows()
  {
    if (!_visibleSelectionRowsDirty || _snapshot is null)
    {
      return;
    }

    _visibleObjectRows.Clear();
    _visibleLayerRows.Clear();
    _visibleGroupRows.Clear();
    _visibleTreeItems.Clear();
    _visibleRows.Clear();
    // Row indices are positions in this preorder list. Example: expanded root L1 with child O1,
    // then root L2, gives L1=0, O1=1, L2=2.
    AddVisibleItems(_snapshot.Roots, _visibleRows);
    for (var row = 0; row < _visibleRows.Count; row++)
    {
      var item = _visibleRows[row];
      _visibleTreeItems.Add(item);
      if (item.Tag is not OutlinerNodeReference node)
      {
        continue;
      }

      switch (node.Kind)
      {
        case OutlinerNodeKind.Object:
          // One row per object or layer id, and a later duplicate overwrites an earlier one.
          _visibleObjectRows[node.Id] = row;
          break;

        case OutlinerNodeKind.Layer:
          _visibleLayerRows[node.Id] = row;
          break;

        case OutlinerNodeKind.GroupSlice:
          // A group can appear as several slices, one per layer key, so its rows are collected
          // into a list.
          if (!_visibleGroupRows.TryGetValue(node.Id, out var rows))
          {
            rows = new List<int>();
            _visibleGroupRows[node.Id] = rows;
          }
          rows.Add(row);
          break;
      }
    }

    _visibleSelectionRowsDirty = false;
  }

  private void RevealObject(Guid objectId, bool toggleSelection)
  {
    if (_documentModel is null)
    {
      return;
    }

    // Linear search of the model's object list. A missing object or a closed document aborts
    // before any reveal state changes.
    var objectModel = _documentModel.Objects.FirstOrDefault(item => item.Id == objectId);
    if (objectModel is null)
    {
      return;
    }

    var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
    if (doc is null)
    {
      return;
    }
    // The generation is taken before any state changes so callbacks queued by an earlier reveal
    // see a mismatch and stop.
    var revealGeneration = BeginRevealNavigation();
    ApplyRevealSelection(doc, objectId, toggleSelection);
    _viewState.RevealedObjectId = objectId;

    // Walks from the object's layer up to the root and marks each layer expanded. The visited set
    // ends the loop on a cyclic parent chain, and a layer missing from the model stops the walk
    // after being marked.
    var layersById = _documentModel.Layers.ToDictionary(item => item.Id);
    var layerId = objectModel.LayerId;
    var visitedLayers = new HashSet<Guid>();
    while (layerId != Guid.Empty && visitedLayers.Add(layerId))
    {
      _layerExpansionState[layerId] = true;
      if (!layersById.TryGetValue(layerId, out var layer))
      {
        break;
      }

      layerId = layer.ParentId;
    }

    if (_snapshot is not null)
    {
      foreach (var groupId in _snapshot.GroupHierarchy.GetCanonicalGroupPath(objectId))
      {
        // Slice keys pair the group with the object's own layer, so only the slice under that
        // layer is expanded.
        SetGroupExpansionState(
          new OutlinerGroupSliceKey(groupId, objectModel.LayerId),
          true);
      }
    }

    // After the projection refresh, the first deferred pass expands the rebuilt tree items. The
    // second pass, queued after the tree invalidate, selects and scrolls.
    RefreshProjection();
    Application.Instance.AsyncInvoke(() =>
    {
      if (!IsCurrentReveal(revealGeneration))
      {
        return;
      }
      if (_snapshot is null || _documentModel is null)
      {
        FinishRevealNavigation(revealGeneration);
        return;
      }

      // The object is looked up again because the model may have changed or lost the object before
      // this callback runs.
      var revealedModel = _documentModel.Objects.FirstOrDefault(item => item.Id == objectId);
      if (revealedModel is null)
      {
        FinishRevealNavigation(revealGeneration);
        return;
      }

      ExpandRevealPath(revealedModel);
      _tree.Invalidate();
      Application.Instance.AsyncInvoke(() => CompleteRevealNavigation(revealGeneration, objectId));
    });
  }

  private int BeginRevealNavigation()
  {
    _revealInProgress = true;
    // Also bumps the selection refresh generation, so anything holding its earlier value sees a
    // mismatch.
    _selectionRefreshGeneration++;
    return ++_revealGeneration;
  }

  private void CancelRevealNavigation()
  {
    // Bumping the generation makes every pending reveal callback fail IsCurrentReveal.
    _revealGeneration++;
    _selectionRefreshGeneration++;
    _revealInProgress = false;
  }

  private bool IsCurrentReveal(int generation)
  {
    // A reveal stays current only while the panel is not closing, a reveal is in progress, and no
    // newer reveal has started.
    return !_isClosing && _revealInProgress && generation == _revealGeneration;
  }

  private void ApplyRevealSelection(RhinoDoc doc, Guid objectId, bool toggleSelection)
  {
    // A non-selectable object leaves the document selection unchanged, but the reveal still
    // proceeds.
    if (!OutlinerSelectionController.IsSelectable(doc.Objects.FindId(objectId)))
    {
      return;
    }

    var selectedIds = _selectionController.Read(doc);
    if (toggleSelection)
    {
      // HashSet.Add returns false when the id is already present, so a second toggle removes it.
      if (!selectedIds.Add(objectId))
      {
        selectedIds.Remove(objectId);
      }
    }
    else
    {
      // Without toggling, the selection is replaced by this object alone.
      selectedIds = new HashSet<Guid> { objectId };
    }

    ApplyDocumentSelection(doc, selectedIds);
  }

  /// <summary>
  /// Sets Expanded directly on the snapshot's tree items, repeating the ancestor walk from
  /// RevealObject against the rebuilt items.
  /// </summary>
  private void ExpandRevealPath(OutlinerObjectModel objectModel)
  {
    if (_snapshot is null)
    {
      return;
    }

    var layersById = _documentModel.Layers.ToDictionary(item => item.Id);
    var layerId = objectModel.LayerId;
    var visitedLayers = new HashSet<Guid>();
    while (layerId != Guid.Empty && visitedLayers.Add(layerId))
    {
      if (_snapshot.LayerItems.TryGetValue(layerId, out var treeLayer))
      {
        treeLayer.Expanded = true;
      }
      if (!layersById.TryGetValue(layerId, out var layer))
      {
        break;
      }

      layerId = layer.ParentId;
    }

    foreach (var groupId in _snapshot.GroupHierarchy.GetCanonicalGroupPath(objectModel.Id))
    {
      var sliceKey = new OutlinerGroupSliceKey(groupId, objectModel.LayerId);
      SetGroupExpansionState(sliceKey, true);
      if (_snapshot.GroupSliceItems.TryGetValue(sliceKey, out var item))
      {
        item.Expanded = true;
      }
    }

    if (_snapshot.ObjectItems.TryGetValue(objectModel.Id, out var objectItem))
    {
      // Climbs the item's tree parents. Object-kind ancestors are expanded and recorded in
      // _historyExpansionState as well.
      for (var current = objectItem.Parent as TreeGridItem; current is not null; current = current.Parent as TreeGridItem)
      {
        if (current.Tag is OutlinerNodeReference { Kind: OutlinerNodeKind.Object } node)
        {
          current.Expanded = true;
          _historyExpansionState[node.Id] = true;
        }
      }
    }
    // Expansion changed which rows are visible, so the cached row maps are stale.
    InvalidateVisibleSelectionRows();
  }

  private void CompleteRevealNavigation(int generation, Guid objectId)
  {
    if (!IsCurrentReveal(generation))
    {
      return;
    }
    // An object with no tree item ends the reveal without scrolling.
    if (_snapshot is null || !_snapshot.ObjectItems.TryGetValue(objectId, out var item))
    {
      FinishRevealNavigation(generation);
      return;
    }

    SynchronizeSelectionFromDocument();
    var visibleItems = new List<TreeGridItem>();
    AddVisibleItems(_snapshot.Roots, visibleItems);
    // IndexOf gives -1 when a collapsed ancestor still hides the item, and then no scroll happens.
    var row = visibleItems.IndexOf(item);
    if (row >= 0)
    {
      _tree.ScrollToRow(row);
    }
    FinishRevealNavigation(generation);
  }

  private void FinishRevealNavigation(int generation)
  {
    if (!IsCurrentReveal(generation))
    {
      return;
    }
    _revealInProgress = false;
    _selectionRefreshGeneration++;
    if (!_viewState.HasSearch)
    {
      // Reveal state is kept while a search is active.
      _viewState.ClearReveal();
    }
    SynchronizeSelectionFromDocument();
  }

  private void BeginPendingLayerEdit()
  {
    if (_pendingEditLayerId == Guid.Empty || _snapshot is null)
    {
      return;
    }

    var pendingId = _pendingEditLayerId;
    // The pending id is cleared before the search, so the edit is attempted once even when the
    // layer is not visible.
    _pendingEditLayerId = Guid.Empty;
    var visibleItems = new List<TreeGridItem>();
    AddVisibleItems(_snapshot.Roots, visibleItems);
    var row = visibleItems.FindIndex(candidateItem =>
      candidateItem.Tag is OutlinerNodeReference node &&
      node.Kind == OutlinerNodeKind.Layer &&
      node.Id == pendingId);
    // A layer hidden under a collapsed parent or filtered out gets no edit.
    if (row < 0)
    {
      return;
    }

    var pendingItem = visibleItems[row];
    Application.Instance.AsyncInvoke(() =>
    {
      if (_nameCell is not null)
      {
        BeginNameEdit(pendingItem);
      }
      else
      {
        // The row index was captured when the edit was scheduled, and column 0 is edited.
        _tree.BeginEdit(row, 0);
      }
    });
  }

  private void OnAddLayerClicked(object? sender, EventArgs e)
  {
    CreateLayerAtCurrentHierarchy(randomColor: false);
  }

  private void OnAddSublayerClicked(object? sender, EventArgs e)
  {
    CreateSublayerFromSelection(randomColor: false);
  }

  private void ClearSearchForLayerCreation()
  {
    // Nothing to do when neither the view state nor the box holds search text.
    if (!_viewState.HasSearch && string.IsNullOrEmpty(_searchBox.Text))
    {
      return;
    }

    _searchRefreshTimer.Stop();
    _viewState.SearchText = string.Empty;
    _searchBox.Text = string.Empty;
    // The timer is stopped both before and after assigning the box text, so it is left stopped
    // even if the assignment restarts it.
    _searchRefreshTimer.Stop();
  }

  private void PrepareNewLayer(RhinoDoc doc, int layerIndex, Guid parentId)
  {
    var layer = doc.Layers[layerIndex];
    if (layer is null)
    {
      return;
    }

    // The parent is expanded only in the normal tree view, not while a search or reveal controls
    // what is shown.
    if (
      parentId != Guid.Empty &&
      !_viewState.HasSearch &&
      !_viewState.HasReveal)
    {
      _layerExpansionState[parentId] = true;
    }

    // The new layer becomes the sole selected layer and the primary layer, and is queued for
    // BeginPendingLayerEdit.
    _selectedLayerIds.Clear();
    _selectedLayerIds.Add(layer.Id);
    _primaryLayerId = layer.Id;
    _pendingEditLayerId = layer.Id;
  }

  private void OnDeleteLayerClicked(object? sender, EventArgs e)
  {
    DeleteSelectedItems();
  }

  /// <summary>
  /// Counts ancestors that can be found. Example: a layer under A, with A at the root, gives depth
  /// 1. A missing parent stops the count, and the visited set guards against cycles.
  /// </summary>
  private static int GetLayerDepth(RhinoDoc doc, Layer layer)
  {
    var depth = 0;
    var parentId = layer.ParentLayerId;
    var visited = new HashSet<Guid>();
    while (parentId != Guid.Empty && visited.Add(parentId))
    {
      var parent = doc.Layers.FindId(parentId);
      if (parent is null)
      {
        break;
      }

      depth++;
      parentId = parent.ParentLayerId;
    }

    return depth;
  }

  private void SetCurrentLayer(RhinoDoc? doc, OutlinerNodeReference? node)
  {
    if (doc is null || node is null || node.Kind != OutlinerNodeKind.Layer)
    {
      return;
    }

    var layer = doc.Layers.FindId(node.Id);
    if (layer is null || layer.IsDeleted || layer.IsReference)
    {
      return;
    }

    // The primary layer is updated even when the layer is already current.
    _primaryLayerId = layer.Id;
    if (doc.Layers.CurrentLayerIndex == layer.Index)
    {
      return;
    }

    // The failure message is written only when the change reports failure and the current index
    // really did not move.
    if (!ApplyStateDocumentChange(
      new OutlinerStateChange { CurrentLayerChanged = true },
      () => doc.Layers.SetCurrentLayerIndex(layer.Index, true)) &&
        doc.Layers.CurrentLayerIndex != layer.Index)
    {
      RhinoApp.WriteLine(OutlinerStrings.CurrentLayerChangeFailed);
    }
  }

  private void ToggleVisibility(RhinoDoc doc, OutlinerNodeReference node)
  {
    if (node.Kind == OutlinerNodeKind.Layer)
    {
      var layer = doc.Layers.FindId(node.Id);
      // The current layer is never toggled.
      if (layer is null || layer.Index == doc.Layers.CurrentLayerIndex)
      {
        return;
      }

      var hiddenByAncestor = HasMatchingAncestor(
        doc,
        layer,
        parent => !parent.IsVisible);
      // A hidden ancestor forces IsVisible to false, so the persistent flag is toggled instead.
      // Example: hidden parent and PersistentVisibility true pass visible=false.
      var visible = hiddenByAncestor
        ? !layer.PersistentVisibility
        : !layer.IsVisible;

      SetLayerVisibility(doc, new[] { node.Id }, visible);
    }
    else if (node.Kind == OutlinerNodeKind.GroupSlice)
    {
      ToggleGroupVisibility(doc, node);
    }
    else
    {
      var rhinoObject = doc.Objects.FindId(node.Id);
      if (rhinoObject is null || rhinoObject.IsReference)
      {
        return;
      }
      // Reference objects are skipped. A hidden object is shown, otherwise it is hidden.
      ModifyStateDocument(
        doc,
        OutlinerStrings.UndoChangeObjectVisibility,
        new OutlinerStateChange().AddObjects(new[] { node.Id }),
        () => rhinoObject.IsHidden
          ? doc.Objects.Show(node.Id, true)
          : doc.Objects.Hide(node.Id, true));
    }
  }

  private void ToggleLock(RhinoDoc doc, OutlinerNodeReference node)
  {
    if (node.Kind == OutlinerNodeKind.Layer)
    {
      var layer = doc.Layers.FindId(node.Id);
      if (layer is null || layer.Index == doc.Layers.CurrentLayerIndex)
      {
        return;
      }

      var lockedByAncestor = HasMatchingAncestor(
        doc,
        layer,
        parent => parent.IsLocked);
      // Mirrors visibility: under a locked ancestor, the persistent lock flag is toggled rather
      // than IsLocked.
      var locked = lockedByAncestor
        ? !layer.GetPersistentLocking()
        : !layer.IsLocked;

      SetLayerLocking(doc, new[] { node.Id }, locked);
    }
    else if (node.Kind == OutlinerNodeKind.GroupSlice)
    {
      ToggleGroupLock(doc, node);
    }
    else
    {
      var rhinoObject = doc.Objects.FindId(node.Id);
      if (rhinoObject is null || rhinoObject.IsReference)
      {
        return;
      }
      ModifyStateDocument(
        doc,
        OutlinerStrings.UndoChangeObjectLock,
        new OutlinerStateChange().AddObjects(new[] { node.Id }),
        () => rhinoObject.IsLocked
          ? doc.Objects.Unlock(node.Id, true)
          : doc.Objects.Lock(node.Id, true));
    }
  }

  private void ToggleGroupVisibility(RhinoDoc doc, OutlinerNodeReference node)
  {
    var members = GetEditableGroupMembers(doc, node);
    if (members.Count == 0)
    {
      return;
    }

    // If any member is hidden, all hidden members are shown; only when none is hidden are all
    // hidden. Example: three members with one hidden shows that one.
    var showMembers = members.Any(item => item.IsHidden);
    ModifyStateDocument(
      doc,
      OutlinerStrings.UndoChangeGroupVisibility,
      new OutlinerStateChange().AddObjects(members.Select(item => item.Id)),
      () =>
      {
        var changed = false;
        foreach (var member in members)
        {
          if (showMembers)
          {
            if (member.IsHidden)
            {
              changed |= doc.Objects.Show(member.Id, true);
            }
          }
          else if (!member.IsHidden)
          {
            changed |= doc.Objects.Hide(member.Id, true);
          }
        }

        // The undo step reports success when at least one Show or Hide call returned true.
        return changed;
      });
  }

  private void ToggleGroupLock(RhinoDoc doc, OutlinerNodeReference node)
  {
    var members = GetEditableGroupMembers(doc, node);
    if (members.Count == 0)
    {
      return;
    }

    // Any unlocked member means lock the unlocked ones. Only a fully locked group is unlocked.
    var lockMembers = members.Any(item => !item.IsLocked);
    ModifyStateDocument(
      doc,
      OutlinerStrings.UndoChangeGroupLock,
      new OutlinerStateChange().AddObjects(members.Select(item => item.Id)),
      () =>
      {
        var changed = false;
        foreach (var member in members)
        {
          if (lockMembers)
          {
            if (!member.IsLocked)
            {
              changed |= doc.Objects.Lock(member.Id, true);
            }
          }
          else if (member.IsLocked)
          {
            changed |= doc.Objects.Unlock(member.Id, true);
          }
        }

        return changed;
      });
  }

  private static IList<RhinoObject> GetEditableGroupMembers(RhinoDoc doc, OutlinerNodeReference node)
  {
    if (doc is null || node is null || node.Kind != OutlinerNodeKind.GroupSlice)
    {
      return new List<RhinoObject>();
    }

    // The native index must still resolve to a live group with the node's id, so a stale index
    // yields no members.
    var group = doc.Groups.FindIndex(node.NativeIndex);
    if (group is null || group.IsDeleted || group.Id != node.Id)
    {
      return new List<RhinoObject>();
    }

    // Null, deleted and reference members are dropped, and duplicate ids keep the first
    // occurrence.
    return (doc.Groups.GroupMembers(node.NativeIndex) ?? Array.Empty<RhinoObject>())
      .Where(item => item is not null && !item.IsDeleted && !item.IsReference)
      .GroupBy(item => item.Id)
      .Select(items => items.First())
      .ToList();
  }

  private void ChooseLayerColor(RhinoDoc doc, OutlinerNodeReference node, bool plotColor)
  {
    var layer = doc.Layers.FindId(node.Id);
    if (layer is null || layer.IsReference)
    {
      return;
    }

    // Applies only to the clicked layer, unlike the material chooser, which targets every selected
    // layer plus the clicked one.
    ChooseLayerColorForTargets(doc, node.Id, new[] { node.Id }, plotColor);
  }

  private void ChooseLayerMaterial(RhinoDoc doc, OutlinerNodeReference node)
  {
    // Adds the clicked layer when it is not in the selection, so the click target is always
    // included.
    var targets = _selectedLayerIds.ToList();
    if (!targets.Contains(node.Id))
    {
      targets.Add(node.Id);
    }

    ChooseLayerMaterialForTargets(doc, targets);
  }

  private void ChooseLayerLinetype(RhinoDoc doc, OutlinerNodeReference node, PointF location)
  {
    var layer = doc.Layers.FindId(node.Id);
    if (layer is null || layer.IsReference)
    {
      return;
    }

    var menu = new ContextMenu();
    // One check item per non-deleted linetype, checked for the layer's current index.
    for (var i = 0; i < doc.Linetypes.Count; i++)
    {
      var linetype = doc.Linetypes[i];
      if (linetype is null || linetype.IsDeleted)
      {
        continue;
      }

      // A copy of i is needed because the for-loop variable is shared by every closure.
      var selectedIndex = i;
      var item = new CheckMenuItem
      {
        Text = OutlinerStrings.LocalizeLinetypeName(linetype.Name),
        Checked = i == layer.LinetypeIndex
      };
      item.CheckedChanged += (sender, e) =>
      {
        // Unchecking is ignored, so only choosing a linetype changes the layer.
        if (!item.Checked)
        {
          return;
        }

        ModifyLayers(
          doc,
          new[] { node.Id },
          OutlinerStrings.UndoChangeLayerLinetype,
          target => target.LinetypeIndex = selectedIndex);
      };
      menu.Items.Add(item);
    }

    menu.Show(_tree, location);
  }

  /// <summary>
  /// Walks parents until the predicate matches. A missing parent or a repeated id in a cycle ends
  /// the walk with false.
  /// </summary>
  private static bool HasMatchingAncestor(
    RhinoDoc doc,
    Layer layer,
    Func<Layer, bool> predicate)
  {
    var parentId = layer.ParentLayerId;
    var visited = new HashSet<Guid>();
    while (parentId != Guid.Empty && visited.Add(parentId))
    {
      var parent = doc.Layers.FindId(parentId);
      if (parent is null)
      {
        return false;
      }
      if (predicate(parent))
      {
        return true;
      }
      parentId = parent.ParentLayerId;
    }

    return false;
  }

  /// <summary>
  /// For each non-reference strict descendant that no ancestor hides, the persistent visibility
  /// flag is set to its current IsVisible. A descendant that an ancestor hides keeps its flag,
  /// because visible then equals PersistentVisibility.
  /// </summary>
  private static bool SynchronizeDescendantVisibilityIntent(RhinoDoc doc, Guid parentLayerId)
  {
    var changed = false;
    foreach (var descendant in GetSortedActiveLayers(doc))
    {
      if (
        descendant.IsReference ||
        !IsLayerDescendantOf(doc, descendant.Id, parentLayerId) ||
        descendant.Id == parentLayerId)
      {
        continue;
      }

      var hiddenByAncestor = HasMatchingAncestor(
        doc,
        descendant,
        parent => !parent.IsVisible);
      var visible = hiddenByAncestor
        ? descendant.PersistentVisibility
        : descendant.IsVisible;
      if (descendant.PersistentVisibility != visible)
      {
        descendant.SetPersistentVisibility(visible);
        // Quiet modify, and the result is true when any descendant was modified.
        changed |= doc.Layers.Modify(descendant, descendant.Id, quiet: true);
      }
    }

    return changed;
  }

  private void ChooseLayerPlotWeight(RhinoDoc doc, OutlinerNodeReference node)
  {
    var layer = doc.Layers.FindId(node.Id);
    if (layer is null || layer.IsReference)
    {
      return;
    }

    // Targets only the clicked layer, and reference layers are skipped.
    ChooseLayerPlotWeightForTargets(doc, node.Id, new[] { node.Id });
  }
}
