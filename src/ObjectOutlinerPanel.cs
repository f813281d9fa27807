/*
 * Batch renaming of two or more outliner nodes of one kind: layers, group slices or objects.
 * ShowBatchRename gets its targets from GetBatchRenameTargets, which orders them by their row
 * order in the visible tree. It then shows a modal dialog and builds proposed names with
 * BatchRenamePlanner. ValidateBatchRename checks those names against the document, and
 * ApplyBatchRename writes them inside one ModifyDocument call under the batch-rename undo label.
 * Layers are renamed in two passes through unique temporary names. The member fields are shared
 * state of the partial panel class; the code here reads only _tree, _snapshot and _documentModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.DocObjects.Tables;
using Rhino.Render;
using Rhino.UI;
using Eto.Drawing;
using Eto.Forms;
using RhinoColor = Rhino.Display.Color4f;

namespace ObjectManager
{
  /// <summary>
  /// Object Outliner panel.
  /// </summary>
  [Guid("bf807f70-e7fd-4f67-9717-38ff35d3b406")]
  public sealed partial class ObjectOutlinerPanel : Panel, IPanel
  {
    private readonly OutlinerIsolateState _isolateState;
    private readonly HashSet<Guid> _pendingIsolateRefreshObjectIds;
    private OutlinerIsolationCommandRequest _pendingIsolationRequest;
    private OutlinerIsolationCommandRequest _pendingRetargetRequest;
    private bool _isolationLifecycleEventsAttached;
    private const string ObjectDragDataType = "com.objectmanager.rhino-object-ids";
    private const string LayerDragDataType = "com.objectmanager.rhino-layer-ids";
    private const string GroupDragDataType = "com.objectmanager.rhino-group-id";
    private const float DragThreshold = 4f;
    private const int AutomaticObjectLoadLimit = 15000;
    private const int BulkSelectionWriteThreshold = 128;
    private uint _documentSerialNumber;
    /// <summary>
    /// The tree's ParentWindow owns the modal batch-rename dialog.
    /// </summary>
    private readonly TreeGridView _tree;
    private ITreePanAdapter _treePanAdapter;
    private Button _addLayerButton;
    private Button _addSublayerButton;
    private Button _deleteButton;
    private Button _displayModeButton;
    private Button _columnsButton;
    private ToggleButton _historyStackButton;
    private readonly SearchBox _searchBox;
    private readonly UITimer _treeRefreshTimer;
    private readonly UITimer _stateRefreshTimer;
    private readonly UITimer _searchRefreshTimer;
    private readonly Label _status;
    private readonly Button _loadAllObjectsButton;
    private readonly OutlinerIconFactory _icons;
    private readonly DocumentLoadMonitor _documentLoadMonitor;
    private readonly FavoriteDocumentStore _favoriteStore;
    private readonly OutlinerWorkspaceDocumentStore _workspaceStore;
    private readonly ObjectAliasDocumentStore _nameStore;
    private readonly GroupOrderDocumentStore _groupOrderStore;
    private readonly OutlinerRelationshipHub _relationshipHub;
    private readonly OutlinerSelectionController _selectionController;
    private readonly OutlinerCommandInputBridge _commandInputBridge;
    private readonly OutlinerSelectionEventGate _selectionEventGate;
    private readonly OutlinerNameCell _nameCell;
    private readonly GridColumn _nameColumn;
    private readonly GridColumn _countColumn;
    private readonly GridColumn _favoriteColumn;
    private readonly GridColumn _currentColumn;
    private readonly GridColumn _visibilityColumn;
    private readonly GridColumn _lockColumn;
    private readonly GridColumn _colorColumn;
    private readonly GridColumn _materialColumn;
    private readonly GridColumn _linetypeColumn;
    private readonly GridColumn _plotColorColumn;
    private readonly GridColumn _plotWeightColumn;
    private readonly GridColumn _sectionStyleColumn;
    private readonly GridColumn _newDetailColumn;
    private readonly GridColumn _modelVisibilityColumn;
    private readonly IList<OutlinerColumnLayoutEntry> _columnLayout;
    private readonly Dictionary<Guid, string> _provisionalNames;
    private readonly Dictionary<Guid, bool> _layerExpansionState;
    private readonly Dictionary<OutlinerGroupSliceKey, bool> _groupExpansionState;
    private readonly Dictionary<Guid, bool> _historyExpansionState;
    private readonly Dictionary<Guid, TreeGridItem> _pendingBlockExpansionItems;
    private bool _blockExpansionRefreshQueued;
    private readonly OutlinerViewState _viewState;
    private readonly HashSet<Guid> _selectedObjectIds;
    private readonly HashSet<Guid> _selectedLayerIds;
    private readonly Dictionary<Guid, int> _visibleObjectRows;
    private readonly Dictionary<Guid, int> _visibleLayerRows;
    private readonly Dictionary<Guid, List<int>> _visibleGroupRows;
    private readonly HashSet<TreeGridItem> _visibleTreeItems;
    private readonly List<TreeGridItem> _visibleRows;
    private readonly HashSet<int> _renderedSelectedRows;
    private readonly HashSet<TreeGridItem> _collapsedSelectionIndicatorItems;
    private readonly HashSet<int> _loadedLargeLayerIndices;
    private readonly HashSet<Guid> _missingSelectedObjectIds;
    private readonly Dictionary<Guid, OutlinerHistoryModel> _historyCache;
    private readonly HashSet<Guid> _resolvedHistoryObjectIds;
    private readonly HashSet<Guid> _protectedHistoryObjectIds;
    private readonly OutlinerStateChange _pendingStateChange;
    private readonly OutlinerStructureChange _pendingStructureChange;
    private Guid _primaryLayerId;
    private Guid _pendingEditLayerId;
    private NameEditTarget _activeNameEditTarget;
    private NameEditTarget _primaryNameEditTarget;
    private TreeGridItem _potentialExpansionItem;
    private bool _potentialExpansionOccurred;
    private bool _deferredPointerSelectionChange;
    private int _nameEditGeneration;
    private OutlinerNodeReference _dragSourceNode;
    private OutlinerNodeReference _commandInputPointerNode;
    private int _commandInputPointerTraceId;
    private OutlinerNodeReference _blockedPointerNode;
    private GridColumn _blockedPointerColumn;
    private PointF _dragStartPoint;
    private OutlinerNodeKind? _draggedNodeKind;
    private List<Guid> _draggedNodeIds;
    private List<OutlinerNodeReference> _draggedGroupNodes;
    private Guid _dragHoverLayerId;
    private DateTime _dragHoverStartedAt;
    private DocumentEventBridge _documentEvents;
    /// <summary>
    /// When present, supplies group names and the group list used for conflict checks. When null,
    /// group names come from the document's group table and no existing group names count as
    /// occupied.
    /// </summary>
    private OutlinerDocumentModel _documentModel;
    /// <summary>
    /// Supplies the tree roots used for display order; when null, GetBatchRenameTargets returns no
    /// targets, so batch rename does nothing.
    /// </summary>
    private OutlinerSnapshot _snapshot;
    private bool _treeRefreshQueued;
    private bool _selectionRefreshQueued;
    private bool _syncingDocumentSelection;
    private bool _projectingTree;
    private bool _revealInProgress;
    private bool _restoringColumnLayout;
    private bool _isPanelVisible;
    private bool _isClosing;
    private bool _linkCursorActive;
    private bool _treePanActive;
    private PointF _treePanStartScreenPoint;
    private bool _forceFullObjectLoad;
    private bool _fullObjectLoadCompleted;
    private bool _workspaceStateApplied;
    private bool _applyingWorkspaceState;
    private bool _largeDocumentDeferred;
    private int _largeDocumentObjectCount;
    private int _treeRefreshRequestCount;
    private int _stateRefreshRequestCount;
    private OutlinerStateChange _activeStateChange;
    private int _selectionRefreshGeneration;
    private int _revealGeneration;
    private bool _visibleSelectionRowsDirty;
    private bool _renderedSelectedRowsValid;
    private int _programmaticSelectionEventCount;
    private bool _historyInspectionQueued;
    private Guid _pendingHistoryObjectId;
    private int _historyInspectionGeneration;
    private const int ContentFilterPopupWidth = 250;
    private Button _layerFilterButton;
    private Button _contentFilterButton;
    private Form _contentFilterPopup;
    private CheckBox _allObjectTypesFilter;
    private CheckBox _favoritesOnlyFilter;
    private CheckBox _selectedObjectsOnlyFilter;
    private CheckBox _userNamedOnlyFilter;
    private Dictionary<OutlinerIconKind, CheckBox> _objectTypeFilters;
    private Button _revealFilteredSelectionButton;
    private bool _updatingFilterControls;
    private bool _filteredSelectionProjectionQueued;
    private FilterNavigationAnchor _pendingFilterNavigationAnchor;
    private int _filterNavigationGeneration;
    private int _hiddenSelectedObjectCount;
    private int _hiddenSelectedLayerCount;
    private int _hiddenByLayerFilterCount;
    private int _hiddenByContentFilterCount;
    private Form _choicePopup;
    private Control _choicePopupAnchor;
    private IList<Control> _choicePopupFocusControls;
    private ObjectOutlinerPanel.StateGestureSession _stateGesture;
    private OutlinerNodeReference _referencePointerNode;
    private PointF _referencePointerStartPoint;

    /// <summary>
    /// Needs at least two eligible targets; with one or none it returns without showing anything. A
    /// null doc needs no separate check first, because GetBatchRenameTargets already returns an
    /// empty list for it.
    /// </summary>
    private void ShowBatchRename(RhinoDoc doc, IEnumerable<OutlinerNodeReference> nodes)
    {
      IList<BatchRenameTarget> targets = GetBatchRenameTargets(doc, nodes);
      if (doc == null || targets.Count < 2)
        return;
      // The dialog starts from the current names in display order, and the preview below uses that
      // same order, so preview entry i always belongs to targets[i].
      BatchRenameDialog dialog = new BatchRenameDialog(targets.Select(item => item.Name));
      if (!dialog.ShowModal(_tree.ParentWindow))
        return;
      IList<BatchRenamePreview> preview = BatchRenamePlanner.CreatePreview(
        targets.Select(item => item.Name),
        dialog.Options);
      if (!BatchRenamePlanner.IsValid(preview, dialog.Options))
        return;
      // Proposed names are trimmed and a null becomes empty, which ValidateBatchRename rejects as
      // blank.
      List<string> targetNames = preview.Select(item => item.ProposedName?.Trim() ?? string.Empty).ToList();
      if (!ValidateBatchRename(doc, targets, targetNames))
      {
        MessageBox.Show(this, OutlinerStrings.BatchRenameInvalid, MessageBoxType.Information);
        return;
      }
      // ApplyBatchRename also returns false when every proposed name equals the current one, so a
      // rename that changes nothing shows the same message as a rejected one.
      if (!ApplyBatchRename(doc, targets, targetNames))
        MessageBox.Show(this, OutlinerStrings.BatchRenameInvalid, MessageBoxType.Information);
    }

    /// <summary>
    /// Duplicate nodes keep their first occurrence by Id, and a mix of kinds yields no targets.
    /// Example: [Layer A, Layer A, Layer B] gives A and B; [Layer A, Object X] gives an empty list.
    /// </summary>
    private IList<BatchRenameTarget> GetBatchRenameTargets(RhinoDoc doc, IEnumerable<OutlinerNodeReference> nodes)
    {
      if (doc == null || _snapshot == null)
        return new List<BatchRenameTarget>();
      List<OutlinerNodeReference> candidates = (nodes ?? Enumerable.Empty<OutlinerNodeReference>())
        .Where(node => node != null)
        .GroupBy(node => node.Id)
        .Select(group => group.First())
        .ToList();
      if (candidates.Count == 0 || candidates.Any(node => node.Kind != candidates[0].Kind))
        return new List<BatchRenameTarget>();

      // Flattens the visible tree into a list whose index is each row's on-screen position, used
      // later as the sort key.
      List<TreeGridItem> visibleItems = new List<TreeGridItem>();
      AddVisibleItems(_snapshot.Roots, visibleItems);
      Dictionary<TreeGridItem, int> displayOrder = visibleItems
        .Select((item, index) => new { item, index })
        .ToDictionary(entry => entry.item, entry => entry.index);

      List<BatchRenameTarget> targets = new List<BatchRenameTarget>();
      foreach (OutlinerNodeReference node in candidates)
      {
        // Nodes that have no tree item are dropped.
        TreeGridItem item = ResolveNameEditItem(NameEditTarget.FromNode(node));
        if (item == null)
          continue;
        string name = null;
        if (node.Kind == OutlinerNodeKind.Layer)
        {
          Layer layer = doc.Layers.FindId(node.Id);
          if (layer == null || layer.IsDeleted || layer.IsReference)
            continue;
          name = layer.Name;
        }
        else if (node.Kind == OutlinerNodeKind.GroupSlice)
        {
          Group group = doc.Groups.FindIndex(node.NativeIndex);
          // Groups are found by native index, so the Id comparison rejects a slice whose index now
          // resolves to a different group.
          if (group == null || group.IsDeleted || group.Id != node.Id)
            continue;
          name = _documentModel != null && _documentModel.GroupsById.TryGetValue(node.Id, out OutlinerGroupModel model)
            ? model.Name
            : doc.Groups.GroupName(node.NativeIndex);
        }
        else if (node.Kind == OutlinerNodeKind.Object)
        {
          RhinoObject rhinoObject = doc.Objects.FindId(node.Id);
          // Objects that are deleted, are references, or whose row IsUnavailable reports as
          // unavailable are skipped.
          if (rhinoObject == null || rhinoObject.IsDeleted || rhinoObject.IsReference || IsUnavailable(item))
            continue;
          name = GetObjectDisplayName(rhinoObject);
        }
        else
          continue;
        targets.Add(new BatchRenameTarget
        {
          Node = node,
          Name = name ?? string.Empty,
          DisplayOrder = displayOrder.TryGetValue(item, out int order) ? order : int.MaxValue
        });
      }

      return targets
        .OrderBy(item => item.DisplayOrder)
        .ThenBy(item => item.Node.NativeIndex)
        .ToList();
    }

    /// <summary>
    /// Rejects any blank name or a count mismatch. Object names are otherwise accepted as they are,
    /// duplicates included. Group and layer names are compared with CurrentCultureIgnoreCase, so
    /// "Wall" and "wall" collide.
    /// </summary>
    private bool ValidateBatchRename(RhinoDoc doc, IList<BatchRenameTarget> targets, IList<string> names)
    {
      if (doc == null || targets == null || names == null || targets.Count != names.Count || names.Any(string.IsNullOrWhiteSpace))
        return false;
      OutlinerNodeKind nodeKind = targets[0].Node.Kind;
      if (nodeKind == OutlinerNodeKind.Object)
        return true;

      // Targets are left out of the occupied-name sets, because their current names are being
      // replaced. That lets targets swap names with each other.
      HashSet<Guid> targetIds = new HashSet<Guid>(targets.Select(item => item.Node.Id));
      if (nodeKind == OutlinerNodeKind.GroupSlice)
      {
        // Two targets may not share a proposed group name.
        if (names.Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != names.Count)
          return false;
        HashSet<string> occupiedNames = new HashSet<string>(
          (_documentModel?.Groups ?? new List<OutlinerGroupModel>())
            .Where(group => !targetIds.Contains(group.Id))
            .Select(group => group.Name),
          StringComparer.CurrentCultureIgnoreCase);
        return names.All(name => !occupiedNames.Contains(name));
      }
      // Layer names must also pass ModelComponent.IsValidComponentName.
      if (nodeKind != OutlinerNodeKind.Layer || names.Any(name => !ModelComponent.IsValidComponentName(name)))
        return false;

      // Pairs each target layer with its proposed name by index; a layer no longer found fails the
      // whole batch.
      List<(Layer Layer, string Name)> changes = targets
        .Select((target, index) => (Layer: doc.Layers.FindId(target.Node.Id), Name: names[index]))
        .ToList();
      if (changes.Any(item => item.Layer == null))
        return false;
      // Proposed names must be unique only among siblings. Example: two layers under different
      // parents may both become "Walls", but not two under the same parent.
      if (changes.GroupBy(item => item.Layer.ParentLayerId).Any(group =>
        group.Select(item => item.Name).Distinct(StringComparer.CurrentCultureIgnoreCase).Count() != group.Count()))
      {
        return false;
      }
      // Example: renaming sibling layers A and B to "B" and "A" passes, since both are targets and
      // excluded here. RenameLayersInTwoPhases then makes the swap possible.
      List<Layer> activeLayers = GetSortedActiveLayers(doc)
        .Where(layer => !targetIds.Contains(layer.Id))
        .ToList();
      return changes.All(item => !activeLayers.Any(layer =>
        layer.ParentLayerId == item.Layer.ParentLayerId &&
        string.Equals(layer.Name, item.Name, StringComparison.CurrentCultureIgnoreCase)));
    }

    private bool ApplyBatchRename(RhinoDoc doc, IList<BatchRenameTarget> targets, IList<string> names)
    {
      // Entries whose new name equals the old one by ordinal comparison are dropped, so a
      // case-only change such as "wall" to "Wall" still counts as a change.
      List<BatchRenameChange> changes = targets
        .Select((target, index) => new BatchRenameChange { Target = target, Name = names[index] })
        .Where(item => !string.Equals(item.Target.Name, item.Name, StringComparison.Ordinal))
        .ToList();
      if (changes.Count == 0)
        return false;
      return ModifyDocument(doc, OutlinerStrings.UndoBatchRename, () =>
      {
        // The kind of the first change stands for all of them, since GetBatchRenameTargets returns
        // targets of one kind only.
        if (changes[0].Target.Node.Kind == OutlinerNodeKind.Object)
        {
          bool modified = false;
          foreach (BatchRenameChange change in changes)
          {
            RhinoObject rhinoObject = doc.Objects.FindId(change.Target.Node.Id);
            if (rhinoObject == null || rhinoObject.IsReference)
              continue;
            // Edits a duplicate of the attributes, passes it to
            // ObjectNamingService.ClearManagedName, then writes it back. The result is true if at
            // least one object was modified.
            ObjectAttributes attributes = rhinoObject.Attributes.Duplicate();
            attributes.Name = change.Name;
            ObjectNamingService.ClearManagedName(attributes);
            modified |= doc.Objects.ModifyAttributes(rhinoObject.Id, attributes, true);
          }
          return modified;
        }

        if (changes[0].Target.Node.Kind == OutlinerNodeKind.Layer)
          return RenameLayersInTwoPhases(doc, changes);
        return RenameGroupsInTwoPhases(doc, changes);
      }, false);
    }

    /// <summary>
    /// First gives every target layer a unique temporary name, then its final name. This way no
    /// final name meets another target's current name at the moment of writing, as it would in a
    /// direct swap of A and B.
    /// </summary>
    private bool RenameLayersInTwoPhases(RhinoDoc doc, IEnumerable<BatchRenameChange> changes)
    {
      List<BatchRenameChange> orderedChanges = changes.ToList();
      bool modified = false;
      foreach (BatchRenameChange change in orderedChanges)
      {
        Layer layer = doc.Layers.FindId(change.Target.Node.Id);
        if (layer == null)
          return false;
        // Each Modify call writes a settings Layer from CreateDetachedLayerSettings with only Name
        // replaced. The "N" format gives 32 hex digits without hyphens, so temporary names cannot
        // repeat in practice.
        Layer temporary = CreateDetachedLayerSettings(layer);
        temporary.Name = $"ObjectOutlinerTemp_{Guid.NewGuid():N}";
        // A missing layer or a failed Modify returns false at once; layers already handled in this
        // call keep the name the last completed pass gave them.
        if (!doc.Layers.Modify(temporary, layer.Id, true))
          return false;
        modified = true;
      }
      foreach (BatchRenameChange change in orderedChanges)
      {
        // The layer is looked up again by Id because the first pass changed it.
        Layer layer = doc.Layers.FindId(change.Target.Node.Id);
        if (layer == null)
          return false;
        Layer final = CreateDetachedLayerSettings(layer);
        final.Name = change.Name;
        if (!doc.Layers.Modify(final, layer.Id, true))
          return false;
      }
      // True once the first pass has renamed any layer; a failure in the second pass has already
      // returned false above.
      return modified;
    }
  }
}
