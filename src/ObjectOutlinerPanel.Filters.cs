/*
 * Drives the outliner's two filter popups: a layer filter popup of check boxes, and a separate
 * content filter form for object types and flags. Both write into the filters held by
 * `_viewState`. Every change goes through ApplyDiscoveryFilterChange, which either remembers the
 * current selection as a navigation anchor or cancels any pending one, then applies the change,
 * resyncs the check boxes and refreshes the projection. When an anchor is kept, its layer and
 * group path is first marked expanded in the model state. SchedulePendingFilterNavigation then
 * uses two chained AsyncInvoke steps to expand the rebuilt tree items and scroll back to the
 * anchored row. A generation counter, together with the anchor reference, makes stale callbacks
 * return without acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager
{
  public sealed partial class ObjectOutlinerPanel : Panel, Rhino.UI.IPanel
  {
    /// <summary>
    /// Builds the layer filter popup. Each check box mirrors one value of the filter's Scope,
    /// Visibility, Lock or Occupancy fields, so the boxes in each pair behave like radio choices.
    /// Every handler mutates the filter and then calls updateChecks to redraw all boxes from the
    /// filter state.
    /// </summary>
    private void OnLayerFilterClicked(object sender, EventArgs e)
    {
      // Falls back to the layer filter button when the event sender is not a Control, so the popup
      // always has an owner to anchor to.
      var owner = sender as Control ?? _layerFilterButton;
      if (!PrepareChoicePopup(owner))
        return;

      var filter = _viewState.LayerFilter;
      // A copy taken when the popup opens, so "Selected layer trees" uses the layer selection as
      // it was at that moment, even if the selection changes while the popup is open.
      var selectedLayers = new HashSet<Guid>(_selectedLayerIds);
      // Setting Checked inside updateChecks raises CheckedChanged. Without this flag those
      // programmatic changes would be treated as user clicks and would re-enter the filter
      // updates.
      var updating = false;

      var allLayers = new CheckBox { Text = OutlinerStrings.AllLayers };
      var currentTree = new CheckBox { Text = OutlinerStrings.CurrentLayerTree };
      var selectedTrees = new CheckBox { Text = OutlinerStrings.SelectedLayerTrees };
      var onLayers = new CheckBox { Text = OutlinerStrings.OnLayers };
      var offLayers = new CheckBox { Text = OutlinerStrings.OffLayers };
      var lockedLayers = new CheckBox { Text = OutlinerStrings.LockedLayers };
      var unlockedLayers = new CheckBox { Text = OutlinerStrings.UnlockedLayers };
      var layersWithObjects = new CheckBox { Text = OutlinerStrings.LayersWithObjects };
      var emptyLayers = new CheckBox { Text = OutlinerStrings.EmptyLayers };
      var checkBoxes = new[]
      {
        allLayers,
        currentTree,
        selectedTrees,
        onLayers,
        offLayers,
        lockedLayers,
        unlockedLayers,
        layersWithObjects,
        emptyLayers
      };

      // Recomputes every box from the filter. Example: with Visibility = On, checking Off sets
      // Visibility to Off, and this pass then unchecks On.
      Action updateChecks = () =>
      {
        updating = true;
        try
        {
          allLayers.Checked = !filter.IsActive;
          currentTree.Checked = filter.Scope == OutlinerLayerScopeMode.CurrentLayerTree;
          selectedTrees.Checked = filter.Scope == OutlinerLayerScopeMode.SelectedLayerTrees;
          // The box stays enabled while it is checked so it can be turned off, and otherwise only
          // when the snapshot holds at least one layer.
          selectedTrees.Enabled = selectedTrees.Checked == true || selectedLayers.Count > 0;
          onLayers.Checked = filter.Visibility == OutlinerLayerVisibilityFilter.On;
          offLayers.Checked = filter.Visibility == OutlinerLayerVisibilityFilter.Off;
          lockedLayers.Checked = filter.Lock == OutlinerLockFilter.Locked;
          unlockedLayers.Checked = filter.Lock == OutlinerLockFilter.Unlocked;
          layersWithObjects.Checked = filter.Occupancy == OutlinerLayerOccupancyFilter.WithObjects;
          emptyLayers.Checked = filter.Occupancy == OutlinerLayerOccupancyFilter.Empty;
        }
        finally
        {
          updating = false;
        }
      };

      allLayers.CheckedChanged += (checkSender, checkEvent) =>
      {
        if (updating)
          return;
        // Unchecking All Layers is not an action; updateChecks simply restores its state.
        if (allLayers.Checked != true)
        {
          updateChecks();
          return;
        }

        // Selection restore is only requested when the reset actually removes an active filter.
        var restoreSelectionAfterChange = filter.IsActive;
        ApplyDiscoveryFilterChange(filter.Reset, restoreSelectionAfterChange);
        updateChecks();
      };

      currentTree.CheckedChanged += (checkSender, checkEvent) =>
      {
        if (updating)
          return;

        // Switching the scope also clears any stored layer ids. The selection is restored only
        // when the scope is being turned off.
        bool wasOn = filter.Scope == OutlinerLayerScopeMode.CurrentLayerTree;
        bool isOn = currentTree.Checked == true;
        ApplyDiscoveryFilterChange(() =>
        {
          filter.Scope = isOn ? OutlinerLayerScopeMode.CurrentLayerTree : OutlinerLayerScopeMode.All;
          filter.SelectedLayerIds.Clear();
        }, wasOn && !isOn);
        updateChecks();
      };

      selectedTrees.CheckedChanged += (checkSender, checkEvent) =>
      {
        if (updating)
          return;
        // A change on a disabled box is reverted instead of applied.
        if (!selectedTrees.Enabled)
        {
          updateChecks();
          return;
        }

        bool wasOn = filter.Scope == OutlinerLayerScopeMode.SelectedLayerTrees;
        bool isOn = selectedTrees.Checked == true;
        ApplyDiscoveryFilterChange(() =>
        {
          filter.Scope = isOn ? OutlinerLayerScopeMode.SelectedLayerTrees : OutlinerLayerScopeMode.All;
          filter.SelectedLayerIds.Clear();
          // Only when turning the scope on are the layers captured at popup open copied into the
          // filter.
          if (isOn)
            filter.SelectedLayerIds.UnionWith(selectedLayers);
        }, wasOn && !isOn);
        updateChecks();
      };

      BindLayerVisibilityFilterCheckBox(
        onLayers,
        OutlinerLayerVisibilityFilter.On,
        () => updating,
        updateChecks
      );
      BindLayerVisibilityFilterCheckBox(
        offLayers,
        OutlinerLayerVisibilityFilter.Off,
        () => updating,
        updateChecks
      );
      BindLayerLockFilterCheckBox(
        lockedLayers,
        OutlinerLockFilter.Locked,
        () => updating,
        updateChecks
      );
      BindLayerLockFilterCheckBox(
        unlockedLayers,
        OutlinerLockFilter.Unlocked,
        () => updating,
        updateChecks
      );
      BindLayerOccupancyFilterCheckBox(
        layersWithObjects,
        OutlinerLayerOccupancyFilter.WithObjects,
        () => updating,
        updateChecks
      );
      BindLayerOccupancyFilterCheckBox(
        emptyLayers,
        OutlinerLayerOccupancyFilter.Empty,
        () => updating,
        updateChecks
      );
      // Initial sync, so the boxes show the current filter before the popup appears.
      updateChecks();

      var layout = new StackLayout
      {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Orientation = Orientation.Vertical,
        Spacing = 4,
        Items =
        {
          CreatePopupHeading(OutlinerStrings.LayerFilterHeading),
          CreatePopupSeparator(),
          allLayers,
          CreatePopupSeparator(),
          currentTree,
          selectedTrees,
          CreatePopupSeparator(),
          onLayers,
          offLayers,
          lockedLayers,
          unlockedLayers,
          layersWithObjects,
          emptyLayers
        }
      };

      ShowChoicePopup(
        owner,
        270,
        layout,
        checkBoxes
      );
    }

    /// <summary>
    /// Re-reads the filter from `_viewState` on each click. Example: with Visibility = Off,
    /// checking On gives wasOn=false and isOn=true, so Visibility becomes On with no restore.
    /// Unchecking Off instead gives wasOn=true and isOn=false, so Visibility becomes All and the
    /// selection is restored.
    /// </summary>
    private void BindLayerVisibilityFilterCheckBox(
      CheckBox checkBox,
      OutlinerLayerVisibilityFilter value,
      Func<bool> isUpdating,
      Action updateChecks
    )
    {
      checkBox.CheckedChanged += (sender, e) =>
      {
        if (isUpdating())
          return;

        var filter = _viewState.LayerFilter;
        bool wasOn = filter.Visibility == value;
        bool isOn = checkBox.Checked == true;
        // Unchecking a box whose value is not active changes nothing, so the boxes are only
        // resynced.
        if (!isOn && !wasOn)
        {
          updateChecks();
          return;
        }

        ApplyDiscoveryFilterChange(
          () => filter.Visibility = isOn ? value : OutlinerLayerVisibilityFilter.All,
          wasOn && !isOn);
        updateChecks();
      };
    }

    /// <summary>
    /// Same pattern as the visibility binding, applied to the filter's Lock field, where unchecking
    /// falls back to OutlinerLockFilter.All.
    /// </summary>
    private void BindLayerLockFilterCheckBox(
      CheckBox checkBox,
      OutlinerLockFilter value,
      Func<bool> isUpdating,
      Action updateChecks
    )
    {
      checkBox.CheckedChanged += (sender, e) =>
      {
        if (isUpdating())
          return;

        var filter = _viewState.LayerFilter;
        bool wasOn = filter.Lock == value;
        bool isOn = checkBox.Checked == true;
        if (!isOn && !wasOn)
        {
          updateChecks();
          return;
        }

        ApplyDiscoveryFilterChange(
          () => filter.Lock = isOn ? value : OutlinerLockFilter.All,
          wasOn && !isOn);
        updateChecks();
      };
    }

    /// <summary>
    /// Same pattern again for the Occupancy field, where unchecking falls back to
    /// OutlinerLayerOccupancyFilter.All.
    /// </summary>
    private void BindLayerOccupancyFilterCheckBox(
      CheckBox checkBox,
      OutlinerLayerOccupancyFilter value,
      Func<bool> isUpdating,
      Action updateChecks
    )
    {
      checkBox.CheckedChanged += (sender, e) =>
      {
        if (isUpdating())
          return;

        var filter = _viewState.LayerFilter;
        bool wasOn = filter.Occupancy == value;
        bool isOn = checkBox.Checked == true;
        if (!isOn && !wasOn)
        {
          updateChecks();
          return;
        }

        ApplyDiscoveryFilterChange(
          () => filter.Occupancy = isOn ? value : OutlinerLayerOccupancyFilter.All,
          wasOn && !isOn);
        updateChecks();
      };
    }

    /// <summary>
    /// Toggles the content filter form. Any open choice popup is closed first, and a second click
    /// closes the form instead of opening another one.
    /// </summary>
    private void OnContentFilterButtonClicked(object sender, EventArgs e)
    {
      CloseChoicePopup();

      if (_contentFilterPopup != null)
      {
        CloseContentFilterPopup();
        return;
      }

      if (_isClosing)
        return;

      var popup = CreateContentFilterPopup();
      _contentFilterPopup = popup;
      // The check boxes are synced from the view state before the form is shown.
      UpdateFilterControlValues();
      PositionContentFilterPopup(popup);
      popup.Show();
      popup.Focus();
    }

    /// <summary>
    /// Right-aligns the form under the button, flips it above the button when it would overflow,
    /// then clamps it to the working area. Example: button bottom-right at (1000,500), form
    /// 300x400, area 0–1920 by 0–1040 gives x=700, y=502. With the bottom edge at 800 instead,
    /// y=802 would overflow (1202 &gt; 1040), so y becomes the button's top minus 402.
    /// </summary>
    private void PositionContentFilterPopup(Form popup)
    {
      if (popup == null || _contentFilterButton == null)
        return;

      var buttonTopLeft = _contentFilterButton.PointToScreen(new PointF(0, 0));
      var buttonBottomRight = _contentFilterButton.PointToScreen(new PointF(
        _contentFilterButton.Width,
        _contentFilterButton.Height));
      // Uses the screen under the button's bottom-right corner, falling back to the primary
      // screen.
      var screen = Screen.FromPoint(buttonBottomRight) ?? Screen.PrimaryScreen;
      var workingArea = screen.WorkingArea;
      int width = popup.ClientSize.Width;
      int height = popup.ClientSize.Height;

      float x = buttonBottomRight.X - width;
      x = Math.Max(workingArea.Left, Math.Min(x, workingArea.Right - width));

      float y = buttonBottomRight.Y + 2;
      if (y + height > workingArea.Bottom)
        y = buttonTopLeft.Y - height - 2;
      y = Math.Max(workingArea.Top, Math.Min(y, workingArea.Bottom - height));

      popup.Location = new Point(
        (int)Math.Round(x),
        (int)Math.Round(y)
      );
    }

    /// <summary>
    /// Counts focus on the form itself or on any of its check boxes, including each per-type box.
    /// </summary>
    private bool ContentFilterPopupHasFocus()
    {
      if ((_contentFilterPopup?.HasFocus == true) ||
          (_allObjectTypesFilter?.HasFocus == true) ||
          (_favoritesOnlyFilter?.HasFocus == true) ||
          (_selectedObjectsOnlyFilter?.HasFocus == true) ||
          (_userNamedOnlyFilter?.HasFocus == true))
      {
        return true;
      }

      return _objectTypeFilters != null &&
             _objectTypeFilters.Values.Any(checkBox => checkBox.HasFocus);
    }

    /// <summary>
    /// Close may already have reset or replaced `_contentFilterPopup`. The ReferenceEquals check
    /// keeps this method from clearing control fields that no longer belong to the popup it closed.
    /// </summary>
    private void CloseContentFilterPopup()
    {
      var popup = _contentFilterPopup;
      if (popup == null)
        return;

      popup.Close();
      if (!ReferenceEquals(_contentFilterPopup, popup))
        return;

      _contentFilterPopup = null;
      _allObjectTypesFilter = null;
      _favoritesOnlyFilter = null;
      _selectedObjectsOnlyFilter = null;
      _userNamedOnlyFilter = null;
      _objectTypeFilters = null;
    }

    /// <summary>
    /// An empty ObjectTypes set means no type restriction, which is why this box shows checked when
    /// the set is empty. Unchecking it is simply reverted.
    /// </summary>
    private void OnAllObjectTypesChanged(object sender, EventArgs e)
    {
      if (_updatingFilterControls)
        return;

      if (_allObjectTypesFilter.Checked != true)
      {
        UpdateFilterControlValues();
        return;
      }

      // The selection is restored only if some types were actually restricted.
      bool restoreSelectionAfterChange = _viewState.ContentFilter.ObjectTypes.Count > 0;
      ApplyDiscoveryFilterChange(() => _viewState.ContentFilter.ObjectTypes.Clear(), restoreSelectionAfterChange);
    }

    /// <summary>
    /// Removing the last checked type empties the set and lifts the restriction, so only that case
    /// restores the selection. Example: {Curve} unchecked gives countBeforeChange=1 and a restore.
    /// </summary>
    private void OnObjectTypeChanged(OutlinerIconKind kind, bool isChecked)
    {
      if (_updatingFilterControls)
        return;

      var selectedTypes = _viewState.ContentFilter.ObjectTypes;
      int countBeforeChange = selectedTypes.Count;
      ApplyDiscoveryFilterChange(() =>
      {
        if (isChecked)
          selectedTypes.Add(kind);
        else
          selectedTypes.Remove(kind);
      }, !isChecked && countBeforeChange == 1);
    }

    private void OnFavoritesOnlyChanged(object sender, EventArgs e)
    {
      // The control fields are null after the form closes, so late events from it are ignored.
      if (_updatingFilterControls || _favoritesOnlyFilter == null)
        return;

      bool wasOn = _viewState.ContentFilter.FavoritesOnly;
      bool isOn = _favoritesOnlyFilter.Checked == true;
      ApplyDiscoveryFilterChange(() => _viewState.ContentFilter.FavoritesOnly = isOn, wasOn && !isOn);
    }

    private void OnSelectedObjectsOnlyChanged(object sender, EventArgs e)
    {
      if (_updatingFilterControls || _selectedObjectsOnlyFilter == null)
        return;

      bool wasOn = _viewState.ContentFilter.SelectedObjectsOnly;
      bool isOn = _selectedObjectsOnlyFilter.Checked == true;
      ApplyDiscoveryFilterChange(() => _viewState.ContentFilter.SelectedObjectsOnly = isOn, wasOn && !isOn);
    }

    private void OnUserNamedOnlyChanged(object sender, EventArgs e)
    {
      if (_updatingFilterControls || _userNamedOnlyFilter == null)
        return;

      bool wasOn = _viewState.ContentFilter.UserNamedOnly;
      bool isOn = _userNamedOnlyFilter.Checked == true;
      ApplyDiscoveryFilterChange(() => _viewState.ContentFilter.UserNamedOnly = isOn, wasOn && !isOn);
    }

    /// <summary>
    /// The anchor is captured before the update, while the tree still shows the pre-change rows.
    /// The alternative branch bumps the generation so that queued navigation from an earlier change
    /// gives up. Refresh exceptions are routed to HandleTreeRefreshError instead of escaping the
    /// event handler.
    /// </summary>
    private void ApplyDiscoveryFilterChange(
      Action update,
      bool restoreSelectionAfterChange
    )
    {
      if (update == null || _documentModel == null)
        return;

      if (restoreSelectionAfterChange)
        PrepareFilterReturnNavigation();
      else
        CancelPendingFilterNavigation();

      _viewState.ClearTemporaryFilterReveal();
      update();
      UpdateFilterControlValues();

      try
      {
        RefreshProjection();
      }
      catch (Exception ex)
      {
        HandleTreeRefreshError(ex);
      }
    }

    /// <summary>
    /// The flag makes the content filter handlers ignore these programmatic Checked sets, and the
    /// finally block clears it even if a set throws. Every box is null-checked, so this also runs
    /// while no form is open.
    /// </summary>
    private void UpdateFilterControlValues()
    {
      _updatingFilterControls = true;
      try
      {
        if (_allObjectTypesFilter != null)
          _allObjectTypesFilter.Checked = _viewState.ContentFilter.ObjectTypes.Count == 0;
        if (_objectTypeFilters != null)
        {
          foreach (var type in _objectTypeFilters)
            type.Value.Checked = _viewState.ContentFilter.ObjectTypes.Contains(type.Key);
        }
        if (_favoritesOnlyFilter != null)
          _favoritesOnlyFilter.Checked = _viewState.ContentFilter.FavoritesOnly;
        if (_selectedObjectsOnlyFilter != null)
          _selectedObjectsOnlyFilter.Checked = _viewState.ContentFilter.SelectedObjectsOnly;
        if (_userNamedOnlyFilter != null)
          _userNamedOnlyFilter.Checked = _viewState.ContentFilter.UserNamedOnly;
      }
      finally
      {
        _updatingFilterControls = false;
      }

      UpdateFilterButtonPresentation();
    }

    /// <summary>
    /// The icon depends on whether a filter is set and whether it currently hides anything. The
    /// tooltip shows the count of active conditions.
    /// </summary>
    private void UpdateFilterButtonPresentation()
    {
      if (_layerFilterButton != null)
      {
        _layerFilterButton.Image = _icons.GetLayerFilterIcon(
          _viewState.HasLayerFilter,
          _hiddenByLayerFilterCount > 0);
        _layerFilterButton.ToolTip = OutlinerStrings.FormatFilterLayersToolTip(
          _viewState.LayerFilter.ActiveConditionCount);
      }
      if (_contentFilterButton != null)
      {
        _contentFilterButton.Image = _icons.GetObjectFilterIcon(
          _viewState.HasContentFilter,
          _hiddenByContentFilterCount > 0);
        _contentFilterButton.ToolTip = OutlinerStrings.FormatFilterObjectsToolTip(
          _viewState.ContentFilter.ActiveConditionCount);
      }
    }

    /// <summary>
    /// Cancelling first gives a new anchor a fresh generation. If no anchor can be captured,
    /// nothing stays pending.
    /// </summary>
    private void PrepareFilterReturnNavigation()
    {
      CancelPendingFilterNavigation();

      var anchor = CaptureFilterNavigationAnchor();
      if (anchor == null)
        return;

      ExpandFilterNavigationPath(anchor);
      _pendingFilterNavigationAnchor = anchor;
    }

    /// <summary>
    /// Chooses the anchor in this priority order: the tree's selected row (layer, object or group
    /// slice, or any other object reference as a plain Object), then the first selected layer id,
    /// then the first selected object id. FirstOrDefault on an empty collection yields Guid.Empty,
    /// which is skipped, so the method returns null when nothing is selected.
    /// </summary>
    private FilterNavigationAnchor CaptureFilterNavigationAnchor()
    {
      var selectedTag = (_tree.SelectedItem as TreeGridItem)?.Tag as OutlinerNodeReference;
      if (selectedTag != null)
      {
        if (selectedTag.Kind == OutlinerNodeKind.Layer ||
            selectedTag.Kind == OutlinerNodeKind.Object ||
            selectedTag.Kind == OutlinerNodeKind.GroupSlice)
        {
          return new FilterNavigationAnchor(
            selectedTag.Kind,
            selectedTag.Id,
            selectedTag.OwnerId
          );
        }

        if (selectedTag.IsObjectReference)
        {
          return new FilterNavigationAnchor(
            OutlinerNodeKind.Object,
            selectedTag.Id,
            Guid.Empty
          );
        }
      }

      var selectedLayerId = _selectedLayerIds.FirstOrDefault();
      if (selectedLayerId != Guid.Empty)
      {
        return new FilterNavigationAnchor(
          OutlinerNodeKind.Layer,
          selectedLayerId,
          Guid.Empty
        );
      }

      var selectedObjectId = _selectedObjectIds.FirstOrDefault();
      if (selectedObjectId != Guid.Empty)
      {
        return new FilterNavigationAnchor(
          OutlinerNodeKind.Object,
          selectedObjectId,
          Guid.Empty
        );
      }

      return null;
    }

    /// <summary>
    /// Marks model-level expansion state so the rebuilt projection opens the path. For a layer only
    /// its ancestors are expanded, not the layer itself. For a group slice, its owner layer path
    /// and each ancestor group within that layer are expanded, and the visited set stops cyclic
    /// parent links. For an object, its layer path and its canonical group path are expanded.
    /// </summary>
    private void ExpandFilterNavigationPath(FilterNavigationAnchor anchor)
    {
      if (anchor == null || _documentModel == null)
        return;

      if (anchor.Kind == OutlinerNodeKind.Layer)
      {
        OutlinerLayerModel layer;
        if (!_documentModel.LayersById.TryGetValue(anchor.Id, out layer))
          return;

        ExpandLayerPath(layer.ParentId);
        return;
      }

      if (anchor.Kind == OutlinerNodeKind.GroupSlice)
      {
        ExpandLayerPath(anchor.OwnerId);
        var ancestorId = _documentModel.GroupHierarchy.GetParentGroupId(anchor.Id);
        var visited = new HashSet<Guid>();
        while (ancestorId != Guid.Empty && visited.Add(ancestorId))
        {
          SetGroupExpansionState(
            new OutlinerGroupSliceKey(ancestorId, anchor.OwnerId),
            true
          );
          ancestorId = _documentModel.GroupHierarchy.GetParentGroupId(ancestorId);
        }
        return;
      }

      OutlinerObjectModel item;
      if (!_documentModel.ObjectsById.TryGetValue(anchor.Id, out item))
        return;

      ExpandLayerPath(item.LayerId);
      foreach (var groupId in _documentModel.GroupHierarchy.GetCanonicalGroupPath(item.Id))
        SetGroupExpansionState(new OutlinerGroupSliceKey(groupId, item.LayerId), true);
    }

    /// <summary>
    /// Walks up the parent chain marking each layer expanded. It stops at Guid.Empty, at a repeated
    /// id, or at an id missing from the model; a missing id is still marked before the lookup
    /// fails.
    /// </summary>
    private void ExpandLayerPath(Guid layerId)
    {
      var currentLayerId = layerId;
      var visited = new HashSet<Guid>();
      while (currentLayerId != Guid.Empty && visited.Add(currentLayerId))
      {
        _layerExpansionState[currentLayerId] = true;
        OutlinerLayerModel layer;
        if (!_documentModel.LayersById.TryGetValue(currentLayerId, out layer))
          break;
        currentLayerId = layer.ParentId;
      }
    }

    /// <summary>
    /// Runs in two queued steps. The first expands the items of the current snapshot and
    /// invalidates the tree. The second is queued from inside the first, so it runs after that
    /// expansion. Both steps return early if the panel is closing, the generation changed, or the
    /// anchor was replaced.
    /// </summary>
    private void SchedulePendingFilterNavigation()
    {
      var anchor = _pendingFilterNavigationAnchor;
      if (anchor == null || _isClosing)
        return;

      int generation = _filterNavigationGeneration;
      Application.Instance.AsyncInvoke(() =>
      {
        if (_isClosing ||
            generation != _filterNavigationGeneration ||
            !ReferenceEquals(anchor, _pendingFilterNavigationAnchor))
        {
          return;
        }

        ExpandProjectedFilterPath(anchor);
        _tree.Invalidate();

        Application.Instance.AsyncInvoke(() =>
        {
          CompleteFilterNavigation(anchor, generation);
        });
      });
    }

    /// <summary>
    /// Works on the snapshot's tree items, not the model state. An object anchor uses
    /// ExpandRevealPath. Layer and group slice anchors expand their ancestor items, then the
    /// visible selection rows are invalidated.
    /// </summary>
    private void ExpandProjectedFilterPath(FilterNavigationAnchor anchor)
    {
      if (_snapshot == null || anchor == null)
        return;

      if (anchor.Kind == OutlinerNodeKind.Object)
      {
        OutlinerObjectModel item;
        if (_documentModel.ObjectsById.TryGetValue(anchor.Id, out item))
          ExpandRevealPath(item);
        return;
      }

      if (anchor.Kind == OutlinerNodeKind.GroupSlice)
      {
        ExpandLayerItems(anchor.OwnerId);
        var ancestorId = _documentModel.GroupHierarchy.GetParentGroupId(anchor.Id);
        while (ancestorId != Guid.Empty)
        {
          TreeGridItem groupItem;
          if (_snapshot.GroupSliceItems.TryGetValue(
            new OutlinerGroupSliceKey(ancestorId, anchor.OwnerId), out groupItem))
          {
            groupItem.Expanded = true;
          }
          ancestorId = _documentModel.GroupHierarchy.GetParentGroupId(ancestorId);
        }
        InvalidateVisibleSelectionRows();
        return;
      }

      OutlinerLayerModel layer;
      if (anchor.Kind == OutlinerNodeKind.Layer &&
          _documentModel.LayersById.TryGetValue(anchor.Id, out layer))
      {
        ExpandLayerItems(layer.ParentId);
        InvalidateVisibleSelectionRows();
      }
    }

    /// <summary>
    /// The snapshot counterpart of ExpandLayerPath. Layers missing from the snapshot are skipped,
    /// but the walk continues through the model's parent links.
    /// </summary>
    private void ExpandLayerItems(Guid layerId)
    {
      var currentLayerId = layerId;
      var visited = new HashSet<Guid>();
      while (currentLayerId != Guid.Empty && visited.Add(currentLayerId))
      {
        TreeGridItem item;
        if (_snapshot.LayerItems.TryGetValue(currentLayerId, out item))
          item.Expanded = true;

        OutlinerLayerModel layer;
        if (!_documentModel.LayersById.TryGetValue(currentLayerId, out layer))
          break;
        currentLayerId = layer.ParentId;
      }
    }

    /// <summary>
    /// Looks up the anchored row by kind, syncs the selection from the document, and scrolls to the
    /// row's index in the flattened list of visible items. If an object is not found while a queued
    /// refresh is pending and the model does not yet contain it, the anchor is kept for a later
    /// attempt. In every other case it is cleared.
    /// </summary>
    private void CompleteFilterNavigation(
      FilterNavigationAnchor anchor,
      int generation
    )
    {
      if (_isClosing ||
          generation != _filterNavigationGeneration ||
          !ReferenceEquals(anchor, _pendingFilterNavigationAnchor) ||
          _snapshot == null)
      {
        return;
      }

      TreeGridItem item = null;
      if (anchor.Kind == OutlinerNodeKind.Layer)
      {
        _snapshot.LayerItems.TryGetValue(anchor.Id, out item);
      }
      else if (anchor.Kind == OutlinerNodeKind.Object)
      {
        _snapshot.ObjectItems.TryGetValue(anchor.Id, out item);
      }
      else if (anchor.Kind == OutlinerNodeKind.GroupSlice)
      {
        _snapshot.GroupSliceItems.TryGetValue(
          new OutlinerGroupSliceKey(anchor.Id, anchor.OwnerId),
          out item
        );
      }

      if (item != null)
      {
        SynchronizeSelectionFromDocument();
        var visibleItems = new List<TreeGridItem>();
        AddVisibleItems(_snapshot.Roots, visibleItems);
        // IndexOf returns -1 when the row is under a collapsed ancestor, in which case no scroll
        // happens.
        int visibleIndex = visibleItems.IndexOf(item);
        if (visibleIndex >= 0)
          _tree.ScrollToRow(visibleIndex);
      }
      else if (_treeRefreshQueued &&
               anchor.Kind == OutlinerNodeKind.Object &&
               !_documentModel.ObjectsById.ContainsKey(anchor.Id))
      {
        // Keep the navigation target while a queued refresh is still pending.
        return;
      }

      _pendingFilterNavigationAnchor = null;
    }

    /// <summary>
    /// The unchecked block lets the counter wrap past int.MaxValue instead of throwing. Any change
    /// makes every generation value captured earlier stale.
    /// </summary>
    private void CancelPendingFilterNavigation()
    {
      unchecked
      {
        _filterNavigationGeneration++;
      }
      _pendingFilterNavigationAnchor = null;
    }
  }
}
