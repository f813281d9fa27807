/*
 * Handles selected items that the outliner's filters hide, and builds the layer right-click menu
 * with its Properties submenu. Revealing the filtered selection fills the view state's temporary
 * reveal sets from the current selection. It then either queues a full tree refresh, when deferred
 * large-document layers had to be loaded, or re-projects the existing tree.
 * UpdateHiddenSelectionState counts selected layers and objects missing from the current snapshot
 * and assigns each to the layer filter or the content filter. Menu enabled states are computed
 * once when the menu is built, and each edit goes through a helper that takes an undo description.
 */
using Eto.Forms;
using ObjectManager.Outliner;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;

namespace ObjectManager;

public sealed partial class ObjectOutlinerPanel : Panel, IPanel
{
  /// <summary>
  /// Replaces both temporary reveal sets with the current selection. Selected layer ids unknown to
  /// the document model are dropped, but object ids are copied as they are.
  /// </summary>
  private void OnRevealFilteredSelectionClicked(object sender, EventArgs e)
  {
    if (_documentModel == null)
      return;

    var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
    if (doc == null)
      return;

    // Clearing before UnionWith makes the reveal sets mirror only this selection, so items
    // revealed by an earlier call don't stay visible.
    _viewState.TemporarilyRevealedLayerIds.Clear();
    _viewState.TemporarilyRevealedLayerIds.UnionWith(
      _selectedLayerIds.Where(_documentModel.LayersById.ContainsKey));

    _viewState.TemporarilyRevealedObjectIds.Clear();
    _viewState.TemporarilyRevealedObjectIds.UnionWith(_selectedObjectIds);

    // Runs after the reveal sets are filled and before either refresh path below.
    PrepareFilterReturnNavigation();

    var reloadedLayerData = false;
    // HashSet.Add returns true only for an index not yet loaded. For example, with loaded indices
    // {2, 5} and selected objects on layers 5 and 7, Add(5) is false and Add(7) is true, so a full
    // tree refresh is queued.
    if (_largeDocumentDeferred)
    {
      foreach (var objectId in _selectedObjectIds)
      {
        var rhinoObject = doc.Objects.FindId(objectId);
        if (rhinoObject == null || rhinoObject.IsDeleted)
          continue;

        reloadedLayerData |= _loadedLargeLayerIndices.Add(
          rhinoObject.Attributes.LayerIndex);
      }
    }

    // Newly loaded layer data needs a full tree rebuild; otherwise re-projecting the existing tree
    // is enough.
    if (reloadedLayerData)
    {
      QueueTreeRefresh();
      return;
    }
    RefreshProjection(null);
  }

  /// <summary>
  /// Counts are reset first, so with no model or snapshot all four stay zero and the button
  /// presentation is not updated.
  /// </summary>
  void UpdateHiddenSelectionState(RhinoDoc doc)
  {
    _hiddenSelectedObjectCount = 0;
    _hiddenSelectedLayerCount = 0;
    _hiddenByLayerFilterCount = 0;
    _hiddenByContentFilterCount = 0;

    if (_documentModel == null || _snapshot == null)
      return;

    // A selected layer counts as hidden only if the model knows it but the snapshot lacks it. If
    // it still passes the layer filter, it adds to the total but to neither filter count.
    foreach (var layerId in _selectedLayerIds)
    {
      if (_snapshot.LayerItems.ContainsKey(layerId))
        continue;
      if (!_documentModel.LayersById.TryGetValue(layerId, out var layer))
        continue;

      _hiddenSelectedLayerCount++;
      if (!_viewState.LayerFilter.Matches(layer, _documentModel))
        _hiddenByLayerFilterCount++;
    }

    foreach (var objectId in _selectedObjectIds)
    {
      if (_snapshot.ObjectItems.ContainsKey(objectId))
        continue;

      if (_documentModel.ObjectsById.TryGetValue(
        objectId,
        out var objectModel))
      {
        // An object whose layer is missing from the model is treated as failing the layer filter.
        var layerMatches =
          _documentModel.LayersById.TryGetValue(objectModel.LayerId, out var objectLayer) &&
          _viewState.LayerFilter.Matches(objectLayer, _documentModel);
        var contentMatches =
          _viewState.ContentFilter.MatchesObject(objectModel, _selectedObjectIds) &&
          (!_viewState.ContentFilter.FavoritesOnly || IsFavoriteFilterMatch(objectModel));

        // Outside All display mode, an object whose layer row is present in the snapshot is not
        // counted as hidden.
        if (_viewState.DisplayMode != OutlinerDisplayMode.All &&
          _snapshot.LayerItems.ContainsKey(objectModel.LayerId))
          continue;

        // The layer filter takes precedence: an object failing both filters is counted only under
        // the layer filter.
        _hiddenSelectedObjectCount++;
        if (!layerMatches)
          _hiddenByLayerFilterCount++;
        else if (!contentMatches)
          _hiddenByContentFilterCount++;
        continue;
      }

      // For an object the model doesn't know, the Rhino document is used instead. It always counts
      // as hidden, but it is attributed to the layer filter only when its layer index resolves and
      // fails that filter, and never to the content filter.
      _hiddenSelectedObjectCount++;
      var rhinoObject = doc?.Objects.FindId(objectId);
      if (rhinoObject != null && !rhinoObject.IsDeleted &&
        _documentModel.LayersByIndex.TryGetValue(
          rhinoObject.Attributes.LayerIndex,
          out var hiddenLayer) &&
        !_viewState.LayerFilter.Matches(hiddenLayer, _documentModel))
        _hiddenByLayerFilterCount++;
    }
    UpdateFilterButtonPresentation();
  }

  void QueueFilteredSelectionProjection()
  {
    // The flag coalesces repeated calls into one pending callback. Nothing is queued while closing
    // or while a tree refresh is pending.
    if (_filteredSelectionProjectionQueued || _isClosing || _treeRefreshQueued)
      return;

    _filteredSelectionProjectionQueued = true;
    Application.Instance.AsyncInvoke(() =>
    {
      // Cleared before the checks, so a later call can queue again even if this callback returns
      // early.
      _filteredSelectionProjectionQueued = false;
      if (_isClosing || _treeRefreshQueued || _documentModel == null)
        return;

      // Exceptions are routed to the tree refresh error handler rather than escaping the async
      // callback.
      try
      {
        RefreshProjection(null);
      }
      catch (Exception exception)
      {
        HandleTreeRefreshError(exception);
      }
    });
  }

  /// <summary>
  /// Decides whether a state change can change which items pass the active filters. With no filters
  /// and no search the answer is false. For example, a visibility filter other than All plus a
  /// change listing one object id gives true.
  /// </summary>
  bool RequiresFilterProjection(OutlinerStateChange change)
  {
    if (change == null || (!_viewState.HasFilters && !_viewState.HasSearch))
      return false;
    if (change.CurrentLayerChanged &&
      _viewState.LayerFilter.Scope == OutlinerLayerScopeMode.CurrentLayerTree)
      return true;
    if (change.FavoritesChanged && _viewState.ContentFilter.FavoritesOnly)
      return true;
    if (_viewState.LayerFilter.Visibility != OutlinerLayerVisibilityFilter.All ||
      _viewState.LayerFilter.Lock != OutlinerLockFilter.All)
    {
      if (change.LayerStateChanged || change.ObjectIds.Count > 0 || change.IsolateChanged)
        return true;
    }
    return false;
  }

  /// <summary>
  /// An object matches if it is a favorite, if any layer on its parent chain is a favorite, or if
  /// any of its groups is a favorite.
  /// </summary>
  bool IsFavoriteFilterMatch(OutlinerObjectModel objectModel)
  {
    if (objectModel == null || _documentModel == null)
      return false;
    if (objectModel.IsFavorite)
      return true;

    if (_documentModel.LayersById.TryGetValue(objectModel.LayerId, out var layer))
    {
      var visited = new HashSet<Guid>();
      // The visited set ends the walk if the parent chain loops; a missing or empty parent id ends
      // it as well. For object layer C under B under A with only A a favorite, the loop checks C,
      // B and A and returns true.
      while (layer != null && visited.Add(layer.Id))
      {
        if (layer.IsFavorite)
          return true;
        layer = layer.ParentId != Guid.Empty &&
          _documentModel.LayersById.TryGetValue(layer.ParentId, out var parent)
          ? parent
          : null;
      }
    }

    return objectModel.GroupIds.Any(groupId =>
      _documentModel.GroupsById.TryGetValue(groupId, out var group) && group.IsFavorite);
  }

  /// <summary>
  /// All id lists are computed before any item is added, and each action lambda captures them. When
  /// not editable the lists are empty, which disables items whose state depends on them.
  /// </summary>
  private void PopulateStandardLayerContextMenu(
    ContextMenu menu,
    OutlinerContextTarget target,
    RhinoDoc doc,
    bool editable)
  {
    // Distinct makes a layer selected through several nodes count once.
    var layerIds = target.Nodes.Select(node => node.Id).Distinct().ToList();
    var editableLayerIds = editable
      ? layerIds.Where(id => IsEditableLayer(doc, id)).ToList()
      : new List<Guid>();
    var clickedLayer = doc?.Layers.FindId(target.ClickedNode.Id);
    var directObjectIds = editable ? GetDirectLayerObjectIds(layerIds) : new List<Guid>();
    var treeObjectIds = editable ? GetLayerTreeObjectIds(doc, layerIds) : new List<Guid>();
    var selectedObjectIds = editable ? GetEditableSelectedObjectIds(doc) : new List<Guid>();

    menu.Items.Add(BuildLayerPropertiesMenu(
      doc,
      target.ClickedNode.Id,
      editableLayerIds,
      editable));

    AddMenuItem(
      menu,
      OutlinerStrings.SelectObjectsOnThisLayer,
      editable && GetSelectableObjectIds(doc, directObjectIds).Count > 0,
      () => SelectObjects(doc, directObjectIds));
    AddMenuItem(
      menu,
      OutlinerStrings.SelectObjectsInLayerTree,
      editable && GetSelectableObjectIds(doc, treeObjectIds).Count > 0,
      () => SelectObjects(doc, treeObjectIds));
    // Move and copy need a non-reference clicked layer and at least one selected object that is
    // not a reference and not deleted.
    AddMenuItem(
      menu,
      OutlinerStrings.MoveSelectedObjectsToThisLayer,
      editable && clickedLayer != null && !clickedLayer.IsReference &&
      selectedObjectIds.Count > 0,
      () => MoveSelectedObjectsToLayer(doc, clickedLayer.Id));
    AddMenuItem(
      menu,
      OutlinerStrings.CopySelectedObjectsToThisLayer,
      editable && clickedLayer != null && !clickedLayer.IsReference &&
      selectedObjectIds.Count > 0,
      () => CopySelectedObjectsToLayer(doc, clickedLayer.Id));

    menu.Items.Add(new SeparatorMenuItem());
    AddMenuItem(
      menu,
      OutlinerStrings.NewLayer,
      editable,
      () => CreateSiblingLayer(doc, target.ClickedNode.Id, false));
    AddMenuItem(
      menu,
      OutlinerStrings.NewSublayer,
      editable && IsEditableLayer(doc, target.ClickedNode.Id),
      () => CreateContextSublayer(doc, target.ClickedNode.Id));
    AddMenuItem(
      menu,
      OutlinerStrings.DuplicateLayer,
      editableLayerIds.Count > 0,
      () => DuplicateContextLayers(doc, editableLayerIds, false));
    AddMenuItem(
      menu,
      OutlinerStrings.DuplicateLayerAndObjects,
      editableLayerIds.Count > 0,
      () => DuplicateContextLayers(doc, editableLayerIds, true));

    menu.Items.Add(new SeparatorMenuItem());
    AddMenuItem(
      menu,
      OutlinerStrings.OneLayerOn,
      editable && IsEditableLayer(doc, target.ClickedNode.Id),
      () => OneLayerOn(doc, target.ClickedNode.Id));
    // Needs more than one active layer, so there is another layer to take properties from.
    AddMenuItem(
      menu,
      OutlinerStrings.MatchProperties,
      editableLayerIds.Count > 0 && doc.Layers.ActiveCount > 1,
      () => MatchLayerProperties(doc, editableLayerIds));

    menu.Items.Add(new SeparatorMenuItem());
    // Enabled when at least one editable target is not the current layer.
    AddMenuItem(
      menu,
      OutlinerStrings.Delete,
      editableLayerIds.Any(id =>
      {
        var layer = doc.Layers.FindId(id);
        return layer != null && layer.Index != doc.Layers.CurrentLayerIndex;
      }),
      () => DeleteContextLayers(doc, editableLayerIds));
    AddMenuItem(
      menu,
      OutlinerStrings.Rename,
      editable && IsEditableLayer(doc, target.ClickedNode.Id),
      () => BeginNameEdit(target.ClickedItem));
    AddMenuItem(
      menu,
      OutlinerStrings.BatchRename,
      editable && editableLayerIds.Count > 1,
      () => ShowBatchRename(doc, target.Nodes));

    menu.Items.Add(new SeparatorMenuItem());
    // Children are read from the snapshot, so only child rows present in the current tree count.
    var anyHasChildren = layerIds.Any(id =>
      _snapshot != null &&
      _snapshot.LayerItems.TryGetValue(id, out var item) &&
      item.Children.Count > 0);
    AddMenuItem(
      menu,
      OutlinerStrings.ExpandChildren,
      editable && anyHasChildren,
      () => SetLayerContentsExpanded(layerIds, true));
    AddMenuItem(
      menu,
      OutlinerStrings.CollapseChildren,
      editable && anyHasChildren,
      () => SetLayerContentsExpanded(layerIds, false));

    menu.Items.Add(new SeparatorMenuItem());
    AddMenuItem(
      menu,
      OutlinerStrings.ZoomObjects,
      editable && treeObjectIds.Count > 0,
      () => ZoomToObjects(doc, treeObjectIds));
    // Isolation items are appended last, after their own separator logic.
    AddIsolationMenuItems(menu, target, editable);
  }

  /// <summary>
  /// The parent item is returned disabled and empty when not editable, when the clicked layer is
  /// missing, or when no target is editable.
  /// </summary>
  private ButtonMenuItem BuildLayerPropertiesMenu(
    RhinoDoc doc,
    Guid clickedLayerId,
    IList<Guid> targetLayerIds,
    bool editable)
  {
    var layer = doc?.Layers.FindId(clickedLayerId);
    var parent = new ButtonMenuItem { Text = OutlinerStrings.Properties };
    parent.Enabled = editable && layer != null && targetLayerIds.Count > 0;
    if (!parent.Enabled)
      return parent;

    // On and Lock act only on non-current targets. If every target is the current layer, both
    // items are disabled.
    var mutableStateLayerIds = targetLayerIds
      .Where(id =>
      {
        var target = doc.Layers.FindId(id);
        return target != null && target.Index != doc.Layers.CurrentLayerIndex;
      })
      .ToList();
    // Check states come from the clicked layer. Under an ancestor that is off or locked, the
    // persistent setting is shown instead of the effective state.
    var visible = HasMatchingAncestor(doc, layer, parentLayer => !parentLayer.IsVisible)
      ? layer.PersistentVisibility
      : layer.IsVisible;
    var locked = HasMatchingAncestor(doc, layer, parentLayer => parentLayer.IsLocked)
      ? layer.GetPersistentLocking()
      : layer.IsLocked;

    AddCheckSubMenuItem(
      parent,
      OutlinerStrings.On,
      visible,
      mutableStateLayerIds.Count > 0,
      value => SetLayerVisibility(doc, mutableStateLayerIds, value));
    AddCheckSubMenuItem(
      parent,
      OutlinerStrings.Lock,
      locked,
      mutableStateLayerIds.Count > 0,
      value => SetLayerLocking(doc, mutableStateLayerIds, value));

    // Once the parent is enabled, these dialog items are always enabled and act on every target,
    // including the current layer.
    AddSubMenuItem(
      parent,
      OutlinerStrings.ColorDialog,
      true,
      () => ChooseLayerColorForTargets(doc, clickedLayerId, targetLayerIds, false));
    AddSubMenuItem(
      parent,
      OutlinerStrings.MaterialDialog,
      true,
      () => ChooseLayerMaterialForTargets(doc, targetLayerIds));
    AddSubMenuItem(
      parent,
      OutlinerStrings.LinetypeDialog,
      true,
      () => ChooseLayerLinetypeForTargets(doc, clickedLayerId, targetLayerIds));
    AddSubMenuItem(
      parent,
      OutlinerStrings.PrintColorDialog,
      true,
      () => ChooseLayerColorForTargets(doc, clickedLayerId, targetLayerIds, true));
    AddSubMenuItem(
      parent,
      OutlinerStrings.PrintWidthDialog,
      true,
      () => ChooseLayerPlotWeightForTargets(doc, clickedLayerId, targetLayerIds));
    AddSubMenuItem(
      parent,
      OutlinerStrings.SectionStyleDialog,
      true,
      () => ToggleLayerSectionStyleForTargets(doc, clickedLayerId, targetLayerIds));

    // Checked state comes from the clicked layer alone, while the new value is written to every
    // target.
    AddCheckSubMenuItem(
      parent,
      OutlinerStrings.NewDetailOn,
      layer.PerViewportIsVisibleInNewDetails,
      true,
      value => SetLayerBooleanProperty(
        doc,
        targetLayerIds,
        OutlinerStrings.UndoChangeNewDetailVisibility,
        targetLayer => targetLayer.PerViewportIsVisibleInNewDetails = value));
    AddCheckSubMenuItem(
      parent,
      OutlinerStrings.ModelOn,
      layer.ModelIsVisible,
      true,
      value => SetLayerBooleanProperty(
        doc,
        targetLayerIds,
        OutlinerStrings.UndoChangeModelVisibility,
        targetLayer => targetLayer.ModelIsVisible = value));

    return parent;
  }

  /// <summary>
  /// A click handler is attached only when the item is enabled and an action is given.
  /// </summary>
  static void AddSubMenuItem(
    ButtonMenuItem parent,
    string text,
    bool enabled,
    Action action)
  {
    var item = new ButtonMenuItem { Text = text, Enabled = enabled };
    if (enabled && action != null)
      item.Click += (_, _) => action();
    parent.Items.Add(item);
  }

  /// <summary>
  /// The handler passes the item's new Checked value to the action.
  /// </summary>
  static void AddCheckSubMenuItem(
    ButtonMenuItem parent,
    string text,
    bool isChecked,
    bool enabled,
    Action<bool> action)
  {
    var item = new CheckMenuItem
    {
      Text = text,
      Checked = isChecked,
      Enabled = enabled,
    };
    if (enabled && action != null)
      item.CheckedChanged += (_, _) => action(item.Checked);
    parent.Items.Add(item);
  }

  /// <summary>
  /// Matches objects whose own layer is one of the given ids; objects on sublayers are not
  /// included. Null input yields an empty list.
  /// </summary>
  List<Guid> GetDirectLayerObjectIds(IEnumerable<Guid> layerIds)
  {
    if (_documentModel == null)
      return new List<Guid>();
    var layerIdSet = new HashSet<Guid>(layerIds ?? Enumerable.Empty<Guid>());
    return _documentModel.Objects
      .Where(item => layerIdSet.Contains(item.LayerId))
      .Select(item => item.Id)
      .Distinct()
      .ToList();
  }

  /// <summary>
  /// Lights and grips are excluded by the two false arguments, and deleted and reference objects
  /// are filtered out.
  /// </summary>
  static List<Guid> GetEditableSelectedObjectIds(RhinoDoc doc)
  {
    if (doc == null)
      return new List<Guid>();
    return doc.Objects.GetSelectedObjects(false, false)
      .Where(item => item != null && !item.IsDeleted && !item.IsReference)
      .Select(item => item.Id)
      .Distinct()
      .ToList();
  }

  /// <summary>
  /// Empty ids and duplicates are removed up front. Reference layers and the current layer are
  /// skipped inside the edit.
  /// </summary>
  void SetLayerVisibility(RhinoDoc doc, IEnumerable<Guid> layerIds, bool visible)
  {
    var targetLayerIds = layerIds.Where(id => id != Guid.Empty).Distinct().ToList();
    if (targetLayerIds.Count == 0)
      return;
    ModifyStateDocument(
      doc,
      OutlinerStrings.UndoChangeLayerVisibility,
      new OutlinerStateChange().AddLayers(targetLayerIds),
      () =>
      {
        var changed = false;
        foreach (var layerId in targetLayerIds)
        {
          var layer = doc.Layers.FindId(layerId);
          if (layer == null || layer.IsReference || layer.Index == doc.Layers.CurrentLayerIndex)
            continue;

          // Under a hidden ancestor only the persistent visibility is set, so the layer stays off
          // until its ancestors turn on. Otherwise both the effective and the persistent
          // visibility are set.
          if (HasMatchingAncestor(doc, layer, parentLayer => !parentLayer.IsVisible))
          {
            if (layer.PersistentVisibility == visible)
              continue;
            layer.SetPersistentVisibility(visible);
          }
          else
          {
            if (layer.IsVisible == visible && layer.PersistentVisibility == visible)
              continue;
            layer.IsVisible = visible;
            layer.SetPersistentVisibility(visible);
          }

          // changed becomes the edit's result, true if any Modify call succeeded.
          changed |= doc.Layers.Modify(layer, layer.Id, true);
        }
        return changed;
      });
  }

  /// <summary>
  /// Same filtering and skipping rules as SetLayerVisibility.
  /// </summary>
  void SetLayerLocking(RhinoDoc doc, IEnumerable<Guid> layerIds, bool locked)
  {
    var targetLayerIds = layerIds.Where(id => id != Guid.Empty).Distinct().ToList();
    if (targetLayerIds.Count == 0)
      return;
    ModifyStateDocument(
      doc,
      OutlinerStrings.UndoChangeLayerLock,
      new OutlinerStateChange().AddLayers(targetLayerIds),
      () =>
      {
        var changed = false;
        foreach (var layerId in targetLayerIds)
        {
          var layer = doc.Layers.FindId(layerId);
          if (layer == null || layer.IsReference || layer.Index == doc.Layers.CurrentLayerIndex)
            continue;

          // When locking a layer whose ancestors are unlocked, descendant visibility is
          // synchronized first. That result counts toward changed even if the layer's own lock is
          // already set.
          var parentLocked = HasMatchingAncestor(doc, layer, parentLayer => parentLayer.IsLocked);
          if (!parentLocked && locked)
            changed |= SynchronizeDescendantVisibilityIntent(doc, layer.Id);

          // Under a locked ancestor only the persistent locking is changed.
          if (parentLocked)
          {
            if (layer.GetPersistentLocking() == locked)
              continue;
            layer.SetPersistentLocking(locked);
          }
          else
          {
            if (layer.IsLocked == locked)
              continue;
            layer.IsLocked = locked;
          }

          changed |= doc.Layers.Modify(layer, layer.Id, true);
        }
        return changed;
      });
  }

  /// <summary>
  /// The seed layer supplies the dialog's starting color. Cancelling returns without changes, and
  /// the chosen color is written to every target.
  /// </summary>
  void ChooseLayerColorForTargets(
    RhinoDoc doc,
    Guid seedLayerId,
    IEnumerable<Guid> layerIds,
    bool plotColor)
  {
    var layer = doc?.Layers.FindId(seedLayerId);
    if (layer == null)
      return;
    var color = plotColor ? layer.PlotColor : layer.Color;
    if (!Rhino.UI.Dialogs.ShowColorDialog(ref color))
      return;
    ModifyLayers(
      doc,
      layerIds,
      plotColor ? OutlinerStrings.UndoChangeLayerPrintColor : OutlinerStrings.UndoChangeLayerColor,
      targetLayer =>
      {
        if (plotColor)
          targetLayer.PlotColor = color;
        else
          targetLayer.Color = color;
      });
  }

  /// <summary>
  /// Null doc lookups and reference layers drop out before the layer indices reach the dialog.
  /// </summary>
  void ChooseLayerMaterialForTargets(RhinoDoc doc, IList<Guid> layerIds)
  {
    // The host's layer material dialog edits the material of every target layer itself.
    // Cancelling changes nothing.
    var layerIndices = (layerIds ?? Array.Empty<Guid>())
      .Select(layerId => doc?.Layers.FindId(layerId))
      .Where(layer => layer != null && !layer.IsReference)
      .Select(layer => layer.Index)
      .ToList();
    if (doc == null || layerIndices.Count == 0)
      return;
    Rhino.UI.Dialogs.ShowLayerMaterialDialog(doc, layerIndices);
  }

  void ChooseLayerLinetypeForTargets(
    RhinoDoc doc,
    Guid seedLayerId,
    IEnumerable<Guid> layerIds)
  {
    var layer = doc?.Layers.FindId(seedLayerId);
    if (layer == null)
      return;
    // The seed layer's linetype preselects the dialog, and the chosen index is applied to all
    // targets.
    var index = layer.LinetypeIndex;
    if (!Rhino.UI.Dialogs.ShowSelectLinetypeDialog(ref index, false))
      return;
    ModifyLayers(
      doc,
      layerIds,
      OutlinerStrings.UndoChangeLayerLinetype,
      targetLayer => targetLayer.LinetypeIndex = index);
  }

  void ChooseLayerPlotWeightForTargets(
    RhinoDoc doc,
    Guid seedLayerId,
    IEnumerable<Guid> layerIds)
  {
    var layer = doc?.Layers.FindId(seedLayerId);
    if (layer == null)
      return;
    var weight = Rhino.UI.Dialogs.ShowPrintWidths(
      OutlinerStrings.PrintWidth,
      OutlinerStrings.PrintWidthPrompt,
      layer.PlotWeight);
    // Values that are not valid doubles, or that are below -1, are rejected; -1 and 0 pass
    // through.
    if (!Rhino.RhinoMath.IsValidDouble(weight) || weight < -1)
      return;
    ModifyLayers(
      doc,
      layerIds,
      OutlinerStrings.UndoChangeLayerPrintWidth,
      targetLayer => targetLayer.PlotWeight = weight);
  }

  void ToggleLayerSectionStyleForTargets(
    RhinoDoc doc,
    Guid seedLayerId,
    IEnumerable<Guid> layerIds)
  {
    var layer = doc?.Layers.FindId(seedLayerId);
    if (layer == null)
      return;
    // The seed layer alone decides the direction. If it has no custom style, every target gets a
    // new default SectionStyle; otherwise every target's custom style is removed, whatever its own
    // state.
    var useCustom = layer.GetCustomSectionStyle() == null;
    ModifyLayers(
      doc,
      layerIds,
      OutlinerStrings.UndoChangeLayerSectionStyle,
      targetLayer =>
      {
        if (useCustom)
          targetLayer.SetCustomSectionStyle(new SectionStyle());
        else
          targetLayer.RemoveCustomSectionStyle();
      });
  }

  /// <summary>
  /// Thin wrapper that forwards to ModifyLayers with the given undo description.
  /// </summary>
  void SetLayerBooleanProperty(
    RhinoDoc doc,
    IEnumerable<Guid> layerIds,
    string undoDescription,
    Action<Layer> update)
  {
    ModifyLayers(doc, layerIds, undoDescription, update);
  }
}
