/*
 * Builds the outliner panel and wires it to Rhino and the plugin's shared services. The
 * constructor first takes the stores and relationship hub from the plugin instance; any of them
 * may be null, so each later subscription checks for null first. It then creates the empty
 * collections for selection, expansion, visible rows and pending changes, builds the tree grid,
 * its columns, toolbar, search area, footer and refresh timers, and attaches the document, store
 * and app-settings events only after every control exists. The toolbar handlers for the
 * history-stack toggle and the display-mode popup change _viewState, rebuild the view with
 * RefreshProjection(null), and then call CaptureWorkspaceState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

namespace ObjectManager
{
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel
    {
        // Construction creates native controls, settings stores, and Rhino event bridges together.
        public ObjectOutlinerPanel(uint documentSerialNumber)
        {
            _isolateState = new OutlinerIsolateState();
            _documentSerialNumber = documentSerialNumber;
            // Every plugin service is read through ?. so that, when ObjectManagerPlugin.Instance
            // is null, these fields stay null instead of throwing, and every subscription further
            // down is guarded by a null check.
            _documentLoadMonitor = ObjectManagerPlugin.Instance?.DocumentLoadMonitor;
            _favoriteStore = ObjectManagerPlugin.Instance?.FavoriteStore;
            _workspaceStore = ObjectManagerPlugin.Instance?.WorkspaceStore;
            _nameStore = ObjectManagerPlugin.Instance?.NameStore;
            _groupOrderStore = ObjectManagerPlugin.Instance?.GroupOrderStore;
            _relationshipHub = ObjectManagerPlugin.Instance?.RelationshipHub;
            _icons = new OutlinerIconFactory();
            _selectionController = new OutlinerSelectionController();
            // The command input bridge is handed the relationship hub as read above, so it may
            // receive null.
            _commandInputBridge = new OutlinerCommandInputBridge(_relationshipHub);
            _selectionEventGate = new OutlinerSelectionEventGate();
            _provisionalNames = new Dictionary<Guid, string>();
            _layerExpansionState = new Dictionary<Guid, bool>();
            _groupExpansionState = new Dictionary<OutlinerGroupSliceKey, bool>();
            _historyExpansionState = new Dictionary<Guid, bool>();
            _viewState = new OutlinerViewState();
            _selectedObjectIds = new HashSet<Guid>();
            _selectedLayerIds = new HashSet<Guid>();
            _visibleObjectRows = new Dictionary<Guid, int>();
            _visibleLayerRows = new Dictionary<Guid, int>();
            _visibleGroupRows = new Dictionary<Guid, List<int>>();
            _visibleTreeItems = new HashSet<TreeGridItem>();
            _visibleRows = new List<TreeGridItem>();
            _renderedSelectedRows = new HashSet<int>();
            _collapsedSelectionIndicatorItems = new HashSet<TreeGridItem>();
            // Starts true so the selection-row bookkeeping counts as stale until it is first
            // computed, rather than trusting the freshly created empty sets.
            _visibleSelectionRowsDirty = true;
            _loadedLargeLayerIndices = new HashSet<int>();
            _missingSelectedObjectIds = new HashSet<Guid>();
            _historyCache = new Dictionary<Guid, OutlinerHistoryModel>();
            _resolvedHistoryObjectIds = new HashSet<Guid>();
            _protectedHistoryObjectIds = new HashSet<Guid>();
            _pendingIsolateRefreshObjectIds = new HashSet<Guid>();
            _pendingStateChange = new OutlinerStateChange();
            _pendingStructureChange = new OutlinerStructureChange();
            _pendingBlockExpansionItems = new Dictionary<Guid, TreeGridItem>();

            // The hub's two events are attached right after the collections exist and before any
            // control is built, and only when a hub was supplied.
            if (_relationshipHub != null)
            {
                _relationshipHub.GroupsCopied += OnGroupsCopied;
                _relationshipHub.HistoryObserved += OnHistoryObserved;
            }

            Style = Panels.EtoPanelStyleName;
            Padding = new Padding(0);
            MinimumSize = new Size(240, 260);

            _tree = new TreeGridView
            {
                AllowColumnReordering = true,
                AllowDrop = true,
                AllowEmptySelection = true,
                AllowMultipleSelection = true,
                Border = BorderType.Line,
                GridLines = GridLines.Horizontal,
                RowHeight = 24,
                ShowHeader = true
            };
            // The editable custom name cell is used only where the platform supports control
            // views. Otherwise an ImageTextCell bound to the icon and name values is used, and the
            // column's own Editable flag enables in-place editing instead.
            _nameCell = CustomCell.SupportsControlView ? new OutlinerNameCell() : null;
            // EditCommitted and EditEnded exist only on the custom cell, so they are attached only
            // when that cell was created; in the ImageTextCell case edits arrive through the
            // grid's CellEditing and CellEdited handlers attached below.
            if (_nameCell != null)
            {
                _nameCell.EditCommitted += OnNameCellEditCommitted;
                _nameCell.EditEnded += OnNameCellEditEnded;
            }
            // Expand lets the name column take the width the fixed and text columns leave over,
            // with 100 pixels as its floor.
            _nameColumn = new GridColumn
            {
                DataCell = _nameCell != null
                    ? _nameCell
                    : new ImageTextCell(OutlinerValueIndex.Icon, OutlinerValueIndex.Name),
                Editable = _nameCell == null,
                Expand = true,
                HeaderText = OutlinerStrings.Name,
                MinWidth = 100,
                Resizable = true
            };
            // The name column goes in first, so in the default layout it is the leftmost column,
            // ahead of the columns added below.
            _tree.Columns.Add(_nameColumn);

            // Text columns start at the width given here but stay resizable, down to the shared
            // 48-pixel minimum set in CreateTextColumn.
            _countColumn = CreateTextColumn(
                OutlinerValueIndex.Count,
                OutlinerStrings.Count,
                52);
            // State columns pass an empty header so only the cell image shows, and the label
            // appears as the header tooltip; Min, Max and Width are all set to the same value, so
            // the column cannot be resized.
            _favoriteColumn = CreateStateColumn(
                OutlinerValueIndex.Favorite,
                OutlinerStrings.Favorite,
                20,
                string.Empty);
            _currentColumn = CreateStateColumn(OutlinerValueIndex.Current, OutlinerStrings.CurrentLayer, 20, string.Empty);
            _visibilityColumn = CreateStateColumn(OutlinerValueIndex.Visibility, OutlinerStrings.Visibility, 20, string.Empty);
            _lockColumn = CreateStateColumn(OutlinerValueIndex.Lock, OutlinerStrings.Lock, 20, string.Empty);
            _colorColumn = CreateStateColumn(OutlinerValueIndex.Color, OutlinerStrings.LayerColor, 22, string.Empty);
            // Material is the only state column given visible header text, which is the same
            // string as its tooltip.
            _materialColumn = CreateStateColumn(
                OutlinerValueIndex.Material,
                OutlinerStrings.Material,
                24,
                OutlinerStrings.Material);
            _linetypeColumn = CreateTextColumn(OutlinerValueIndex.Linetype, OutlinerStrings.Linetype, 72);
            _plotColorColumn = CreateStateColumn(OutlinerValueIndex.PlotColor, OutlinerStrings.PrintColor, 22, string.Empty);
            _plotWeightColumn = CreateTextColumn(
                OutlinerValueIndex.PlotWeight,
                OutlinerStrings.PrintWidth,
                72);
            _sectionStyleColumn = CreateTextColumn(
                OutlinerValueIndex.SectionStyle,
                OutlinerStrings.SectionStyle,
                82);
            _newDetailColumn = CreateStateColumn(
                OutlinerValueIndex.NewDetailVisibility,
                OutlinerStrings.NewDetailOn,
                20,
                string.Empty);
            _modelVisibilityColumn = CreateStateColumn(
                OutlinerValueIndex.ModelVisibility,
                OutlinerStrings.ModelOn,
                20,
                string.Empty);

            // The add order here is the default column order; every column is in the grid before
            // the layout is created and restored on the next lines.
            _tree.Columns.Add(_countColumn);
            _tree.Columns.Add(_favoriteColumn);
            _tree.Columns.Add(_currentColumn);
            _tree.Columns.Add(_visibilityColumn);
            _tree.Columns.Add(_lockColumn);
            _tree.Columns.Add(_colorColumn);
            _tree.Columns.Add(_materialColumn);
            _tree.Columns.Add(_linetypeColumn);
            _tree.Columns.Add(_plotColorColumn);
            _tree.Columns.Add(_plotWeightColumn);
            _tree.Columns.Add(_sectionStyleColumn);
            _tree.Columns.Add(_newDetailColumn);
            _tree.Columns.Add(_modelVisibilityColumn);

            // The saved layout is restored before ColumnOrderChanged is attached, so reordering
            // during the restore cannot reach OnColumnOrderChanged.
            _columnLayout = CreateColumnLayout();
            RestoreColumnLayout();
            // The pan adapter gets the tree and two callbacks, one for when a native pan starts
            // and one for when it ends.
            _treePanAdapter = TreePanAdapterFactory.Create(
                _tree,
                OnNativeTreePanStarted,
                OnNativeTreePanEnded);

            _tree.ColumnOrderChanged += OnColumnOrderChanged;
            _tree.CellFormatting += OnCellFormatting;
            _tree.CellClick += OnTreeCellClick;
            _tree.CellDoubleClick += OnTreeCellDoubleClick;
            _tree.CellEditing += OnTreeCellEditing;
            _tree.CellEdited += OnTreeCellEdited;
            _tree.SelectionChanged += OnTreeSelectionChanged;
            _tree.KeyDown += OnTreeKeyDown;
            // Expanding and Collapsing share one handler, and Expanded and Collapsed share
            // another, so both directions take the same code path.
            _tree.Expanding += OnTreeExpansionStarting;
            _tree.Collapsing += OnTreeExpansionStarting;
            _tree.Expanded += OnTreeExpansionChanged;
            _tree.Collapsed += OnTreeExpansionChanged;
            _tree.MouseDown += OnTreeMouseDown;
            _tree.MouseMove += OnTreeMouseMove;
            _tree.MouseLeave += OnTreeMouseLeave;
            _tree.MouseUp += OnTreeMouseUp;
            _tree.DragOver += OnTreeDragOver;
            _tree.DragDrop += OnTreeDragDrop;
            _tree.DragEnd += OnTreeDragEnd;

            _searchBox = new SearchBox { PlaceholderText = OutlinerStrings.Search };
            _searchBox.TextChanged += OnSearchTextChanged;

            // Eto's UITimer interval is in seconds: tree refresh every 0.2 s, state refresh every
            // 0.03 s, search refresh every 0.15 s. The constructor only creates the timers and
            // attaches their handlers; it does not start them.
            _treeRefreshTimer = new UITimer { Interval = 0.2 };
            _treeRefreshTimer.Elapsed += OnTreeRefreshTimerElapsed;
            _stateRefreshTimer = new UITimer { Interval = 0.03 };
            _stateRefreshTimer.Elapsed += OnStateRefreshTimerElapsed;
            _searchRefreshTimer = new UITimer { Interval = 0.15 };
            _searchRefreshTimer.Elapsed += OnSearchRefreshTimerElapsed;

            // The status label starts with the waiting-for-document text in the disabled color,
            // and the two footer buttons start hidden.
            _status = new Label
            {
                Text = OutlinerStrings.WaitingForDocument,
                TextColor = SystemColors.DisabledText,
                VerticalAlignment = VerticalAlignment.Center
            };
            _loadAllObjectsButton = new Button
            {
                Text = OutlinerStrings.LoadObjects,
                ToolTip = OutlinerStrings.LoadObjectsToolTip,
                Visible = false
            };
            _loadAllObjectsButton.Click += OnLoadAllObjectsClicked;
            _revealFilteredSelectionButton = new Button
            {
                Text = OutlinerStrings.ShowSelection,
                ToolTip = OutlinerStrings.ShowSelectionToolTip,
                Visible = false
            };
            _revealFilteredSelectionButton.Click += OnRevealFilteredSelectionClicked;
            // Only the status item expands, so the status text takes the spare width and pushes
            // both buttons to the right edge of the footer.
            var footer = new Panel
            {
                Padding = new Padding(10, 5),
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items =
                    {
                        new StackLayoutItem(_status, expand: true),
                        new StackLayoutItem(_revealFilteredSelectionButton, expand: false),
                        new StackLayoutItem(_loadAllObjectsButton, expand: false)
                    }
                }
            };

            // UpdateFilterControlValues runs only after both the toolbar and the search area have
            // been built, so the controls it fills in already exist.
            Control layerToolbar = CreateLayerToolbar();
            Control searchArea = CreateSearchAndFilterArea();
            UpdateFilterControlValues();

            // Only the tree expands vertically; the toolbar, search area and footer keep their
            // natural height.
            Content = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Orientation = Orientation.Vertical,
                Spacing = 0,
                Items =
                {
                    new StackLayoutItem(layerToolbar, expand: false),
                    new StackLayoutItem(searchArea, expand: false),
                    new StackLayoutItem(_tree, expand: true),
                    new StackLayoutItem(footer, expand: false)
                }
            };

            // The document-load and store events are attached after every control exists, so none
            // of their handlers can run against a half-built panel.
            if (_documentLoadMonitor != null)
            {
                _documentLoadMonitor.DocumentOpening += OnDocumentOpening;
                _documentLoadMonitor.DocumentReady += OnDocumentReady;
            }

            if (_favoriteStore != null)
            {
                _favoriteStore.Changed += OnFavoriteGroupsChanged;
            }

            if (_nameStore != null)
            {
                _nameStore.Changed += OnOutlinerNamesChanged;
            }

            if (_groupOrderStore != null)
            {
                _groupOrderStore.Changed += OnGroupOrderChanged;
            }

            // AppSettingsChanged is a static, application-wide Rhino event rather than one
            // belonging to this panel's document.
            Rhino.RhinoApp.AppSettingsChanged += OnAppSettingsChanged;

            // Isolation setup and the toolbar button state come last, once all controls, timers
            // and subscriptions are in place.
            InitializeIsolationLifecycle();
            UpdateToolbarButtonState();
        }

        /// <summary>
        /// Builds a non-editable image column from the given value index, with a fixed width
        /// because MinWidth, MaxWidth and Width are equal. The header text defaults to empty,
        /// leaving the tooltip as the only label.
        /// </summary>
        private static GridColumn CreateStateColumn(
            int valueIndex,
            string toolTip,
            int width,
            string headerText = "")
        {
            return new GridColumn
            {
                DataCell = new ImageViewCell(valueIndex),
                Editable = false,
                HeaderText = headerText,
                HeaderToolTip = toolTip,
                MinWidth = width,
                MaxWidth = width,
                Width = width,
                Resizable = false
            };
        }

        /// <summary>
        /// Builds a non-editable, resizable text column that uses its header text as the tooltip
        /// too; the width argument is only the starting width, and the minimum is always 48.
        /// </summary>
        private static GridColumn CreateTextColumn(int valueIndex, string headerText, int width)
        {
            return new GridColumn
            {
                DataCell = new TextBoxCell(valueIndex),
                Editable = false,
                HeaderText = headerText,
                HeaderToolTip = headerText,
                MinWidth = 48,
                Width = width,
                Resizable = true
            };
        }

        /// <summary>
        /// Creates the toolbar buttons and stores them in fields for later updates. Only the
        /// new-layer and new-sublayer buttons get an alternate mouse handler. The history stack is
        /// a ToggleButton with the same 26 by 24 size as the other buttons. The row shows the
        /// filter button before the history toggle, which differs from the order the buttons are
        /// created in.
        /// </summary>
        private Control CreateLayerToolbar()
        {
            _addLayerButton = CreateToolbarButton(
                _icons.GetAddLayerIcon(),
                OutlinerStrings.NewLayer,
                OnAddLayerClicked,
                OnAddLayerAlternateMouseDown);
            _addSublayerButton = CreateToolbarButton(
                _icons.GetAddSublayerIcon(),
                OutlinerStrings.NewSublayer,
                OnAddSublayerClicked,
                OnAddSublayerAlternateMouseDown);
            _deleteButton = CreateToolbarButton(
                _icons.GetDeleteLayerIcon(),
                OutlinerStrings.DeleteSelectedItems,
                OnDeleteLayerClicked);
            _columnsButton = CreateToolbarButton(
                _icons.GetColumnChooserIcon(),
                OutlinerStrings.ChooseColumns,
                OnChooseColumnsClicked);
            _historyStackButton = new ToggleButton
            {
                Image = _icons.GetHistoryStackIcon(),
                MinimumSize = Size.Empty,
                Size = new Size(26, 24),
                ToolTip = OutlinerStrings.CompactHistoryToolTip,
                // Restore before attaching CheckedChanged so startup layout cannot
                // treat workspace restoration as a user state change.
                Checked = _viewState.CompactHistory
            };
            _historyStackButton.CheckedChanged += OnHistoryStackCheckedChanged;
            _layerFilterButton = CreateToolbarButton(
                _icons.GetLayerFilterIcon(false, false),
                OutlinerStrings.FilterLayers,
                OnLayerFilterClicked);
            // The icon and tooltip show the display mode held at construction time;
            // UpdateDisplayModePresentation brings them up to date when the mode changes.
            _displayModeButton = CreateToolbarButton(
                _icons.GetDisplayModeIcon(_viewState.DisplayMode),
                OutlinerStrings.FormatDisplayModeToolTip(_viewState.DisplayMode),
                OnDisplayModeClicked);

            return new Panel
            {
                Padding = new Padding(
                    4,
                    3),
                Content = new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Items =
                    {
                        _addLayerButton,
                        _addSublayerButton,
                        _deleteButton,
                        _layerFilterButton,
                        _historyStackButton,
                        _displayModeButton,
                        _columnsButton
                    }
                }
            };
        }

        /// <summary>
        /// Ignored while workspace state is being applied, or before the button exists. It also
        /// returns when the value already matches _viewState, so setting Checked to the value it
        /// already holds causes no refresh or capture.
        /// </summary>
        private void OnHistoryStackCheckedChanged(object sender, EventArgs e)
        {
            if (_applyingWorkspaceState || _historyStackButton == null)
            {
                return;
            }

            var compactHistory = _historyStackButton.Checked;
            if (_viewState.CompactHistory == compactHistory)
            {
                return;
            }

            _viewState.CompactHistory = compactHistory;
            // The view is rebuilt with the new setting before the workspace state is captured.
            RefreshProjection(null);
            CaptureWorkspaceState();
        }

        /// <summary>
        /// Shows a popup of three check boxes that act as a single-choice group for the display
        /// mode. The updating flag silences their CheckedChanged handlers while updateChecks
        /// resyncs them. Example: the mode is Structure and the user checks All; All's handler
        /// calls ApplyDisplayMode(All), then updateChecks checks All and clears Structure, and
        /// Structure's handler returns early because updating is true.
        /// </summary>
        private void OnDisplayModeClicked(object sender, EventArgs e)
        {
            // Falls back to the toolbar button when the sender is not a Control.
            var anchor = sender as Control ?? _displayModeButton;
            // When PrepareChoicePopup returns false, no popup is built or shown.
            if (!PrepareChoicePopup(anchor))
            {
                return;
            }

            var updating = false;
            var definitions = new[]
            {
                new KeyValuePair<OutlinerDisplayMode, string>(
                    OutlinerDisplayMode.All,
                    OutlinerStrings.DisplayAll),
                new KeyValuePair<OutlinerDisplayMode, string>(
                    OutlinerDisplayMode.Structure,
                    OutlinerStrings.DisplayStructure),
                new KeyValuePair<OutlinerDisplayMode, string>(
                    OutlinerDisplayMode.LayersOnly,
                    OutlinerStrings.DisplayLayersOnly)
            };
            // The dictionary is keyed by mode, and the three enum values are distinct, so
            // ToDictionary cannot meet a duplicate key.
            var checkBoxes = definitions.ToDictionary(
                definition => definition.Key,
                definition => new CheckBox { Text = definition.Value });
            // The finally block resets updating even if setting Checked throws, so later user
            // clicks are not silenced for good.
            var updateChecks = new Action(() =>
            {
                updating = true;
                try
                {
                    foreach (var pair in checkBoxes)
                    {
                        pair.Value.Checked = _viewState.DisplayMode == pair.Key;
                    }
                }
                finally
                {
                    updating = false;
                }
            });
            foreach (var pair in checkBoxes)
            {
                var mode = pair.Key;
                var checkBox = pair.Value;
                checkBox.CheckedChanged += (checkSender, checkEvent) =>
                {
                    if (updating)
                    {
                        return;
                    }

                    // Unchecking the box of the current mode does not clear it; updateChecks
                    // checks it again, so one box always stays checked. A null state counts as
                    // unchecked.
                    if (!checkBox.Checked.GetValueOrDefault())
                    {
                        updateChecks();
                        return;
                    }

                    ApplyDisplayMode(mode);
                    updateChecks();
                };
            }

            updateChecks();
            var content = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Items =
                {
                    CreatePopupHeading(OutlinerStrings.DisplayContentsHeading),
                    CreatePopupSeparator()
                }
            };
            // Items are added in the order of the definitions array, not the dictionary, so the
            // popup keeps a fixed order of All, Structure, LayersOnly.
            foreach (var definition in definitions)
            {
                content.Items.Add(checkBoxes[definition.Key]);
            }
            ShowChoicePopup(anchor, 245, content, checkBoxes.Values);
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. Otherwise it clears any temporary filter reveal
        /// before the mode switch, updates the toolbar presentation, rebuilds the view and saves
        /// the workspace state, in that order.
        /// </summary>
        private void ApplyDisplayMode(OutlinerDisplayMode mode)
        {
            if (_viewState.DisplayMode == mode)
            {
                return;
            }

            _viewState.ClearTemporaryFilterReveal();
            _viewState.DisplayMode = mode;
            UpdateDisplayModePresentation();
            RefreshProjection(null);
            CaptureWorkspaceState();
        }

        /// <summary>
        /// Both buttons are null-checked, so this can run before CreateLayerToolbar has assigned
        /// them. The history toggle is enabled only in the All display mode.
        /// </summary>
        private void UpdateDisplayModePresentation()
        {
            if (_displayModeButton != null)
            {
                _displayModeButton.Image = _icons.GetDisplayModeIcon(_viewState.DisplayMode);
                _displayModeButton.ToolTip = OutlinerStrings.FormatDisplayModeToolTip(
                    _viewState.DisplayMode);
            }

            if (_historyStackButton != null)
            {
                _historyStackButton.Enabled = _viewState.DisplayMode == OutlinerDisplayMode.All;
            }
        }

        /// <summary>
        /// Creates a 26 by 24 image button with its click handler. The optional alternate handler
        /// runs on MouseDown only when the alternate button alone is pressed, since any other
        /// combination fails the equality check. After it runs, the event is marked handled.
        /// </summary>
        private static Button CreateToolbarButton(
            Image image,
            string toolTip,
            EventHandler<EventArgs> handler,
            EventHandler<MouseEventArgs> alternateHandler = null)
        {
            var button = new Button
            {
                Image = image,
                MinimumSize = Size.Empty,
                Size = new Size(26, 24),
                ToolTip = toolTip
            };
            button.Click += handler;
            if (alternateHandler != null)
            {
                button.MouseDown += (sender, e) =>
                {
                    if (e.Buttons != MouseButtons.Alternate)
                    {
                        return;
                    }

                    alternateHandler(sender, e);
                    e.Handled = true;
                };
            }

            return button;
        }
    }
}
