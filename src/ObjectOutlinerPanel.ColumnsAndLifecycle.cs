/*
 * Sets up and persists the outliner grid's columns and handles the panel's show, hide and close
 * lifecycle and the document refresh. A fixed table of column entries is applied at startup from
 * saved settings, and changes are saved back through RestoreColumnLayout,
 * SaveColumnOrderAndVisibility and FlushColumnSettings. The _restoringColumnLayout flag keeps the
 * order events raised by those programmatic changes from being saved as user edits. PanelClosing
 * detaches the handlers, stops the timers and disposes the pan adapter; PanelShown restores them
 * only when _isClosing is set. Document opening and ready events gate RefreshTree, which reads the
 * document in full or layer-first mode and prunes per-document state that no longer matches the
 * model.
 */
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Control = Eto.Forms.Control;
using Keys = Eto.Forms.Keys;
using Orientation = Eto.Forms.Orientation;
using Panel = Eto.Forms.Panel;
using Timer = Eto.Forms.UITimer;

namespace ObjectManager {
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel {
        /// <summary>
        /// Builds the fixed column table in on-screen order. The numeric arguments run 0 to 13 in
        /// list order, and the Name entry is the only one passed false as its last argument.
        /// </summary>
        private System.Collections.Generic.IList<Outliner.OutlinerColumnLayoutEntry> CreateColumnLayout() {
            return new System.Collections.Generic.List<Outliner.OutlinerColumnLayoutEntry> {
                new Outliner.OutlinerColumnLayoutEntry(
                    "Name",
                    Outliner.OutlinerStrings.Name,
                    _nameColumn,
                    0,
                    160,
                    false),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Count",
                    Outliner.OutlinerStrings.Count,
                    _countColumn,
                    1,
                    52,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Favorite",
                    Outliner.OutlinerStrings.Favorite,
                    _favoriteColumn,
                    2,
                    20,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Current",
                    Outliner.OutlinerStrings.Current,
                    _currentColumn,
                    3,
                    20,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Visibility",
                    Outliner.OutlinerStrings.On,
                    _visibilityColumn,
                    4,
                    20,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Lock",
                    Outliner.OutlinerStrings.Lock,
                    _lockColumn,
                    5,
                    20,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Color",
                    Outliner.OutlinerStrings.Color,
                    _colorColumn,
                    6,
                    22,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Material",
                    Outliner.OutlinerStrings.Material,
                    _materialColumn,
                    7,
                    24,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "Linetype",
                    Outliner.OutlinerStrings.Linetype,
                    _linetypeColumn,
                    8,
                    72,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "PlotColor",
                    Outliner.OutlinerStrings.PrintColor,
                    _plotColorColumn,
                    9,
                    22,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "PlotWeight",
                    Outliner.OutlinerStrings.PrintWidth,
                    _plotWeightColumn,
                    10,
                    72,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "SectionStyle",
                    Outliner.OutlinerStrings.SectionStyle,
                    _sectionStyleColumn,
                    11,
                    82,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "NewDetail",
                    Outliner.OutlinerStrings.NewDetailOn,
                    _newDetailColumn,
                    12,
                    20,
                    true),
                new Outliner.OutlinerColumnLayoutEntry(
                    "ModelVisibility",
                    Outliner.OutlinerStrings.ModelOn,
                    _modelVisibilityColumn,
                    13,
                    20,
                    true)
            };
        }

        /// <summary>
        /// Applies saved visibility and order to every column. Widths are not read from settings:
        /// each resizable column gets its default width, raised to its minimum width if that is
        /// larger.
        /// </summary>
        private void RestoreColumnLayout() {
            // Settings may be null. Every lookup below then falls back to its default, so all
            // columns are shown in their default order.
            var settings = ObjectManagerPlugin.Instance?.Settings;
            // Assigning DisplayIndex below can raise the column-order event. This flag makes
            // OnColumnOrderChanged skip saving, and the finally block clears it even if a step
            // throws.
            _restoringColumnLayout = true;
            try {
                foreach (var entry in _columnLayout) {
                    // A column that cannot be hidden is always shown. For the others, a missing
                    // key or missing settings yields true or null, and both count as visible. Only
                    // a stored false hides the column.
                    entry.Column.Visible = !entry.CanHide ||
                        settings?.GetBool("Columns." + entry.Key, true) != false;

                    if (entry.Column.Resizable) {
                        // For example, a default width of 20 with a minimum of 24 gives 24.
                        entry.Column.Width = Math.Max(
                            entry.Column.MinWidth,
                            entry.DefaultWidth);
                    }
                }

                // Sorts by the saved index, falling back to the default index. Ties are broken by
                // the default index: if Name (default 0) and Count (default 1) were both saved as
                // 0, Name comes first.
                var orderedColumns = _columnLayout
                    .OrderBy(entry => settings?.GetInteger(
                        "Columns.Order." + entry.Key,
                        entry.DefaultDisplayIndex) ?? entry.DefaultDisplayIndex)
                    .ThenBy(entry => entry.DefaultDisplayIndex)
                    .ToList();

                // Renumbers the sorted columns as 0, 1, 2 and so on. Gaps or duplicates in the
                // saved indexes therefore still give a contiguous order.
                for (var index = 0; index < orderedColumns.Count; index++) {
                    orderedColumns[index].Column.DisplayIndex = index;
                }

                // Only the name column may absorb remaining space.
                _nameColumn.Expand = true;
            }
            finally {
                _restoringColumnLayout = false;
            }
        }

        /// <summary>
        /// Copies the current order and visibility into the in-memory settings only.
        /// FlushColumnSettings must follow for the values to be written out.
        /// </summary>
        private void SaveColumnOrderAndVisibility() {
            var settings = ObjectManagerPlugin.Instance?.Settings;
            if (settings == null) {
                return;
            }

            // Order is stored for every column. Visibility is stored only for columns that can be
            // hidden, matching RestoreColumnLayout, which ignores it for the rest.
            foreach (var entry in _columnLayout) {
                settings.SetInteger(
                    "Columns.Order." + entry.Key,
                    entry.Column.DisplayIndex);

                if (entry.CanHide) {
                    settings.SetBool("Columns." + entry.Key, entry.Column.Visible);
                }
            }
        }

        private static void FlushColumnSettings() {
            ObjectManagerPlugin.Instance?.SaveSettings();
        }

        /// <summary>
        /// Runs when the grid reports a column move. Moves caused by restore or reset are skipped
        /// here, and ResetColumnLayout saves once after it finishes.
        /// </summary>
        private void OnColumnOrderChanged(object sender, GridColumnEventArgs e) {
            if (_restoringColumnLayout) {
                return;
            }

            SaveColumnOrderAndVisibility();
            FlushColumnSettings();
        }

        /// <summary>
        /// Falls back to the toolbar button when the sender is not a control. No popup opens when
        /// PrepareChoicePopup declines.
        /// </summary>
        private void OnChooseColumnsClicked(object sender, EventArgs e) {
            var anchor = sender as Control ?? _columnsButton;
            if (!PrepareChoicePopup(anchor)) {
                return;
            }

            // This local is shared by the closures below. While updateChecks syncs the boxes, it
            // stops their CheckedChanged handlers from changing columns or saving settings.
            var updating = false;
            // Only columns that can be hidden get a checkbox. They are listed in their current
            // on-screen order, not the default order.
            var entries = _columnLayout
                .Where(entry => entry.CanHide)
                .OrderBy(entry => entry.Column.DisplayIndex)
                .ToList();
            var checkBoxes = entries.ToDictionary(
                entry => entry,
                entry => new CheckBox {
                    Text = entry.Label,
                    Checked = entry.Column.Visible
                });

            Action updateChecks = () => {
                updating = true;
                try {
                    foreach (var entry in entries) {
                        checkBoxes[entry].Checked = entry.Column.Visible;
                    }
                }
                finally {
                    updating = false;
                }
            };

            foreach (var entry in entries) {
                var checkBox = checkBoxes[entry];
                // Each handler captures its own entry and checkbox. A toggle changes that column's
                // visibility and saves and flushes at once.
                checkBox.CheckedChanged += delegate {
                    if (updating) {
                        return;
                    }

                    // Checked is nullable, so an indeterminate state hides the column.
                    entry.Column.Visible = checkBox.Checked == true;
                    SaveColumnOrderAndVisibility();
                    FlushColumnSettings();
                };
            }

            var resetColumns = new Button { Text = Outliner.OutlinerStrings.ResetColumnLayout };
            // After a reset every column is visible again. updateChecks then brings the open
            // popup's checkboxes into line without triggering their handlers.
            resetColumns.Click += delegate {
                ResetColumnLayout();
                updateChecks();
            };

            var content = new StackLayout {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Orientation = Orientation.Vertical,
                Spacing = 4,
                Items = {
                    CreatePopupHeading(Outliner.OutlinerStrings.VisibleColumns),
                    CreatePopupSeparator()
                }
            };
            foreach (var entry in entries) {
                content.Items.Add(checkBoxes[entry]);
            }
            content.Items.Add(CreatePopupSeparator());
            content.Items.Add(resetColumns);

            // The checkboxes and the reset button are passed as the last argument, in addition to
            // being placed in the layout.
            ShowChoicePopup(
                anchor,
                245,
                content,
                checkBoxes.Values.Cast<Control>().Concat(new[] { resetColumns }));
        }

        /// <summary>
        /// Returns every column to its default visibility, width and order, then saves once. Unlike
        /// RestoreColumnLayout, the width here is not raised to the column's minimum.
        /// </summary>
        private void ResetColumnLayout() {
            _restoringColumnLayout = true;
            try {
                // Show every optional column before assigning display order.
                foreach (var entry in _columnLayout) {
                    entry.Column.Visible = true;

                    // Only size is restored. Still-empty remaining space
                    // belongs entirely to the name column.
                    if (entry.Column.Resizable) {
                        entry.Column.Width = entry.DefaultWidth;
                    }
                }

                _nameColumn.Expand = true;

                // Indexes are assigned in ascending default order, so the columns end up in the
                // order of the table in CreateColumnLayout.
                foreach (var entry in _columnLayout.OrderBy(entry => entry.DefaultDisplayIndex)) {
                    entry.Column.DisplayIndex = entry.DefaultDisplayIndex;
                }
            }
            finally {
                _restoringColumnLayout = false;
            }

            // Saving happens after the flag is cleared and outside the guarded block, so the reset
            // is written to settings and flushed exactly once.
            SaveColumnOrderAndVisibility();
            FlushColumnSettings();
            // Redraws the tree so cell content matches the new column set.
            _tree.Invalidate();
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason) {
            // A panel shown again after a close must stop counting as closing. Otherwise
            // OnDocumentReady would ignore every later ready event. It also gets back the pan
            // adapter and the handlers that PanelClosing disposed and detached.
            if (_isClosing) {
                // A fresh pan adapter replaces the one PanelClosing disposed. Every handler added
                // in this block matches a removal in PanelClosing. PanelHidden keeps handlers
                // attached, so this block runs only after a close, which avoids subscribing twice.
                _treePanAdapter = TreePanAdapterFactory.Create(_tree, OnNativeTreePanStarted, OnNativeTreePanEnded);
                if (_relationshipHub != null) {
                    _relationshipHub.GroupsCopied += OnGroupsCopied;
                    _relationshipHub.HistoryObserved += OnHistoryObserved;
                }
                _treeRefreshTimer.Elapsed += OnTreeRefreshTimerElapsed;
                _stateRefreshTimer.Elapsed += OnStateRefreshTimerElapsed;
                _searchRefreshTimer.Elapsed += OnSearchRefreshTimerElapsed;
                if (_documentLoadMonitor != null) {
                    _documentLoadMonitor.DocumentOpening += OnDocumentOpening;
                    _documentLoadMonitor.DocumentReady += OnDocumentReady;
                }
                if (_favoriteStore != null) {
                    _favoriteStore.Changed += OnFavoriteGroupsChanged;
                }
                if (_nameStore != null) {
                    _nameStore.Changed += OnOutlinerNamesChanged;
                }
                if (_groupOrderStore != null) {
                    _groupOrderStore.Changed += OnGroupOrderChanged;
                }
                RhinoApp.AppSettingsChanged += OnAppSettingsChanged;
                InitializeIsolationLifecycle();
            }
            _isClosing = false;
            _isPanelVisible = true;
            // Attaching happens even while the document is still loading. The tree stays empty
            // until OnDocumentReady queues the refresh.
            AttachDocument(documentSerialNumber);
            if (!IsDocumentReady(documentSerialNumber)) {
                ShowDeferredStatus(Outliner.OutlinerStrings.OpeningDocument);
                return;
            }
            QueueTreeRefresh();
        }

        /// <summary>
        /// Hiding cancels in-progress gestures, edits and popups and drops queued refreshes and
        /// timers. The store, hub and load-monitor handlers stay attached, unlike in PanelClosing.
        /// </summary>
        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) {
            EndStateGesture();
            CancelReferencePointer();
            _isPanelVisible = false;
            CloseContentFilterPopup();
            CloseChoicePopup();
            _nameCell?.CancelActiveEdit();
            EndTreePan();
            ClearPotentialExpansionGesture();
            ClearCommandInputPointer();
            CancelExpansionSelectionProtection();
            // The queue flag, request count and pending structure changes are reset together, so
            // queued changes are discarded rather than replayed on the next show.
            _treeRefreshQueued = false;
            _treeRefreshRequestCount = 0;
            _pendingStructureChange.Clear();
            ClearPendingStateRefresh();
            _selectionRefreshQueued = false;
            // Advances the selection refresh generation counter as part of discarding queued
            // selection work.
            _selectionRefreshGeneration++;
            _filteredSelectionProjectionQueued = false;
            CancelPendingFilterNavigation();
            CancelHistoryInspection(false);
            CancelProgrammaticTreeSelection();
            _treeRefreshTimer.Stop();
            _searchRefreshTimer.Stop();
            DetachDocumentEvents();
        }

        /// <summary>
        /// Workspace state is captured only when the panel closes while its document stays open.
        /// When the document itself closes, the isolate tracking and the hub's per-document data
        /// are discarded instead.
        /// </summary>
        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) {
            if (!onCloseDocument) {
                CaptureWorkspaceState();
            }
            if (onCloseDocument) {
                ResetIsolateTracking();
                _relationshipHub?.ForgetDocument(documentSerialNumber);
            }
            DisposeIsolationLifecycle();
            // Setting this flag makes OnDocumentReady ignore events and tells PanelShown to
            // re-create what is torn down below.
            _isClosing = true;
            _isPanelVisible = false;
            CloseContentFilterPopup();
            CloseChoicePopup();
            // Bumping the generation and clearing both targets detaches any rename still in
            // progress from its rows before the edit is cancelled.
            _nameEditGeneration++;
            _activeNameEditTarget = null;
            _primaryNameEditTarget = null;
            _nameCell?.CancelActiveEdit();
            EndStateGesture();
            CancelReferencePointer();
            // The pan is ended before its adapter is disposed on the next line.
            EndTreePan();
            // The pan adapter is disposed here; PanelShown creates a new one on reopening.
            _treePanAdapter.Dispose();
            if (_relationshipHub != null) {
                _relationshipHub.GroupsCopied -= OnGroupsCopied;
                _relationshipHub.HistoryObserved -= OnHistoryObserved;
            }
            CancelProgrammaticTreeSelection();
            // Each timer is stopped before its handler is removed. The state refresh timer is also
            // stopped and detached here, which PanelHidden does not do.
            _treeRefreshTimer.Stop();
            _treeRefreshTimer.Elapsed -= OnTreeRefreshTimerElapsed;
            _stateRefreshTimer.Stop();
            _stateRefreshTimer.Elapsed -= OnStateRefreshTimerElapsed;
            _searchRefreshTimer.Stop();
            _searchRefreshTimer.Elapsed -= OnSearchRefreshTimerElapsed;
            _filteredSelectionProjectionQueued = false;
            CancelPendingFilterNavigation();
            CancelRevealNavigation();
            CancelHistoryInspection(true);
            ClearDragState();
            CancelExpansionSelectionProtection();
            DetachDocumentEvents();
            if (_documentLoadMonitor != null) {
                _documentLoadMonitor.DocumentOpening -= OnDocumentOpening;
                _documentLoadMonitor.DocumentReady -= OnDocumentReady;
            }
            if (_favoriteStore != null) {
                _favoriteStore.Changed -= OnFavoriteGroupsChanged;
            }
            if (_nameStore != null) {
                _nameStore.Changed -= OnOutlinerNamesChanged;
            }
            if (_groupOrderStore != null) {
                _groupOrderStore.Changed -= OnGroupOrderChanged;
            }
            RhinoApp.AppSettingsChanged -= OnAppSettingsChanged;
        }

        /// <summary>
        /// Ignores events for other documents. For this panel's document, it discards all queued
        /// work, interaction state and large-document bookkeeping so the next document starts in
        /// automatic load mode.
        /// </summary>
        private void OnDocumentOpening(
            object sender,
            DocumentLoadStateEventArgs e) {

            if (e.DocumentSerialNumber != _documentSerialNumber) {
                return;
            }

            EndStateGesture();
            CancelReferencePointer();
            _treeRefreshQueued = false;
            _treeRefreshRequestCount = 0;
            _pendingStructureChange.Clear();
            ClearPendingStateRefresh();
            _selectionRefreshQueued = false;
            _filteredSelectionProjectionQueued = false;
            CancelPendingFilterNavigation();
            _viewState.ClearTemporaryFilterReveal();
            CancelHistoryInspection(true);
            _treeRefreshTimer.Stop();
            _searchRefreshTimer.Stop();
            _selectionRefreshGeneration++;
            CancelProgrammaticTreeSelection();
            ClearPotentialExpansionGesture();
            ClearCommandInputPointer();
            CancelExpansionSelectionProtection();
            // Clearing the force flag means a previous "load all" choice does not carry over to
            // the newly opened document.
            _forceFullObjectLoad = false;
            _fullObjectLoadCompleted = false;
            _workspaceStateApplied = false;
            _largeDocumentDeferred = false;
            _largeDocumentObjectCount = 0;
            _loadedLargeLayerIndices.Clear();
            _missingSelectedObjectIds.Clear();
            // Document events stay detached and the tree stays empty until OnDocumentReady
            // attaches them again.
            DetachDocumentEvents();
            ShowDeferredStatus(Outliner.OutlinerStrings.OpeningDocument);
        }

        private void OnDocumentReady(
            object sender,
            DocumentLoadStateEventArgs e) {

            // A document that becomes ready while the panel is hidden or closing is not refreshed
            // here. PanelShown checks readiness itself when the panel appears.
            if (e.DocumentSerialNumber != _documentSerialNumber ||
                !_isPanelVisible || _isClosing) {

                return;
            }

            AttachDocument(e.DocumentSerialNumber);
            QueueTreeRefresh();
        }

        /// <summary>
        /// Does nothing unless the current document is in layer-first mode. Setting the force flag
        /// makes the next RefreshTree load every object whatever the object count.
        /// </summary>
        private void OnLoadAllObjectsClicked(
            object sender,
            EventArgs e) {

            if (!_largeDocumentDeferred) {
                return;
            }

            _forceFullObjectLoad = true;
            _fullObjectLoadCompleted = false;
            _largeDocumentDeferred = false;
            _loadedLargeLayerIndices.Clear();
            // The button is hidden and the loading text shown right away, before the queued
            // refresh runs.
            _loadAllObjectsButton.Visible = false;
            _status.Text = Outliner.OutlinerStrings.LoadingObjects;
            QueueTreeRefresh();
        }

        /// <summary>
        /// With no load monitor, every document counts as ready.
        /// </summary>
        private bool IsDocumentReady(uint documentSerialNumber) {
            return _documentLoadMonitor == null ||
                _documentLoadMonitor.IsReady(documentSerialNumber);
        }

        /// <summary>
        /// Empties the tree and drops the model, snapshot and selected ids, so no stale rows remain
        /// while the status message is shown.
        /// </summary>
        private void ShowDeferredStatus(string message) {
            RunProgrammaticTreeMutation(delegate {
                _tree.DataStore = new TreeGridItemCollection();
            }, true);
            _documentModel = null;
            _snapshot = null;
            InvalidateVisibleSelectionRows();
            _selectedObjectIds.Clear();
            _status.Text = message;
            _loadAllObjectsButton.Visible = false;
            UpdateToolbarButtonState();
        }

        /// <summary>
        /// Rebuilds the model from the active document and then the visible tree. The finally block
        /// reports metrics even on the no-document path and on exceptions.
        /// </summary>
        private void RefreshTree(
            OutlinerStructureChange structureChange,
            int requestCount,
            string fallbackReason) {
            // The queued flag is cleared first, even when the refresh exits early below.
            _treeRefreshQueued = false;

            if (!_isPanelVisible ||
                !IsDocumentReady(_documentSerialNumber)) {

                return;
            }

            // A request count of 0 is recorded as 1.
            var refreshMetrics = new OutlinerRefreshMetrics(
                "full",
                Math.Max(1, requestCount),
                250L) {
                Cause = structureChange?.Cause,
                FallbackReason = fallbackReason,
                DirtyLayerCount = structureChange?.LayerIndices.Count ?? 0,
                ChangedObjectCount = structureChange?.ObjectIds.Count ?? 0
            };
            try {
                // History caches are invalidated only when the change includes some kind other
                // than filter or sort. For example, FilterChanged alone masks to 0 and skips this
                // block, while FilterChanged combined with any other kind does not.
                if (structureChange != null &&
                    (structureChange.Kinds &
                        ~(OutlinerStructureChangeKind.FilterChanged |
                            OutlinerStructureChangeKind.SortChanged)) != 0) {

                    CancelHistoryInspection(false);
                    foreach (var objectId in structureChange.ObjectIds) {
                        // Protected ids keep their cached history through this refresh. The
                        // protection set is cleared after the cache is applied further down.
                        if (!_protectedHistoryObjectIds.Contains(objectId)) {
                            _historyCache.Remove(objectId);
                            _resolvedHistoryObjectIds.Remove(objectId);
                        }
                    }
                }
                _nameCell?.CancelActiveEdit();
                var doc = RhinoDoc.FromRuntimeSerialNumber(
                    _documentSerialNumber);

                // With no document, the tree is emptied and the status says so. Large-document
                // state is left unchanged.
                if (doc == null) {
                refreshMetrics.Measure(
                    OutlinerRefreshStage.DataStore,
                    delegate {
                        RunProgrammaticTreeMutation(delegate {
                            _tree.DataStore =
                                new TreeGridItemCollection();
                        }, true);
                    });
                _documentModel = null;
                _snapshot = null;
                InvalidateVisibleSelectionRows();
                _selectedObjectIds.Clear();
                    _status.Text = Outliner.OutlinerStrings.NoActiveDocument;
                    return;
                }

            _largeDocumentObjectCount = refreshMetrics.Measure(
                OutlinerRefreshStage.ObjectCount,
                delegate {
                    return OutlinerDocumentReader
                        .CountTopLevelObjects(doc);
                });
            refreshMetrics.ObjectCount =
                _largeDocumentObjectCount;
            var wasLargeDocumentDeferred =
                _largeDocumentDeferred;
            // Layer-first loading is used only when the top-level count is strictly greater than
            // the limit, so a count equal to the limit still loads fully. A forced full load
            // overrides the count.
            var shouldUseLayerFirstLoad =
                !_forceFullObjectLoad &&
                _largeDocumentObjectCount > AutomaticObjectLoadLimit;

            // Crossing the automatic threshold changes the loading mode.
            // Clear only materialization bookkeeping so objects loaded in
            // the previous mode cannot satisfy the new one.
            if (shouldUseLayerFirstLoad != wasLargeDocumentDeferred) {
                _loadedLargeLayerIndices.Clear();
                _missingSelectedObjectIds.Clear();
            }

            _largeDocumentDeferred =
                shouldUseLayerFirstLoad;
            refreshMetrics.Deferred = _largeDocumentDeferred;

            // Per-layer counts are computed only in deferred mode; in full mode the value is null.
            var rhinoTopLevelCounts = _largeDocumentDeferred
                ? refreshMetrics.Measure(
                    OutlinerRefreshStage.ObjectEnumeration,
                    delegate {
                        return
                            OutlinerDocumentReader
                            .CountTopLevelObjectsByLayer(doc);
                    })
                : null;

                // Deferred mode reads only the layers plus the objects of layers recorded in
                // _loadedLargeLayerIndices. Full mode reads every object.
                _documentModel = _largeDocumentDeferred
                    ? OutlinerDocumentReader.ReadLayers(
                        doc,
                        _provisionalNames,
                        _loadedLargeLayerIndices,
                        refreshMetrics)
                    : OutlinerDocumentReader.Read(
                        doc,
                        _provisionalNames,
                        refreshMetrics);

                // In deferred mode keep Rhino's own top-level object count
                // per layer so a partially loaded layer remains
                // distinguishable from an empty layer.
                if (rhinoTopLevelCounts != null) {
                    foreach (var layer in _documentModel.Layers) {
                        int topLevelCount;
                        // A layer missing from the count table is given 0.
                        layer.TopLevelObjectCount =
                            rhinoTopLevelCounts.TryGetValue(
                                layer.Index,
                                out topLevelCount) ? topLevelCount : 0;
                    }
                }

            // Marks the load as complete only in full mode.
            _fullObjectLoadCompleted = !_largeDocumentDeferred;
                ApplyHistoryCacheToModel();
                // Protection applies to one refresh only and is cleared once the cache has been
                // applied to the new model.
                _protectedHistoryObjectIds.Clear();
                PopulateRefreshMetricCounts(refreshMetrics, _documentModel);
            refreshMetrics.Measure(
                OutlinerRefreshStage.Maintenance,
                delegate {
                // Collapses every layer only on the refresh that switches into layer-first mode.
                // Expansions the user makes later while deferred are kept.
                if (_largeDocumentDeferred && !wasLargeDocumentDeferred) {
                    foreach (var layer in _documentModel.Layers) {
                        _layerExpansionState[layer.Id] = false;
                    }
                }

                // Prune provisional identities whose objects have since
                // disappeared, keeping this table bounded by the current
                // model.
                var activeObjectIds = new HashSet<Guid>(
                    _documentModel.Objects.Select(item => item.Id));
                foreach (
                    var staleId in _provisionalNames.Keys
                        .Where(id => !activeObjectIds.Contains(id))
                        .ToList()) {

                    _provisionalNames.Remove(staleId);
                }

                // Isolation is checked against the document before its presentation is rebuilt
                // from the new model.
                _isolateState.Validate(doc);
                _isolateState.RebuildPresentation(_documentModel);

                // A reveal whose object is no longer in the model is cleared.
                if (_viewState.HasReveal &&
                    !_documentModel.Objects.Any(
                        item => item.Id == _viewState.RevealedObjectId)) {
                    _viewState.ClearReveal();
                }

                var validLayerIds = new HashSet<Guid>(
                    _documentModel.Layers.Select(layer => layer.Id));
                var validLayerIndices = new HashSet<int>(
                    _documentModel.Layers.Select(layer => layer.Index));
                // Loaded-layer bookkeeping is pruned by layer index, while expansion state is
                // pruned by layer id below.
                _loadedLargeLayerIndices.RemoveWhere(
                    index => !validLayerIndices.Contains(index));
                var validGroupIds = new HashSet<Guid>(
                    _documentModel.Groups.Select(group => group.Id));
                // History rows stay valid for objects with history and for any object with a block
                // definition id. Their expansion state survives the pruning below.
                var validHistoryIds =
                    new HashSet<Guid>(_documentModel.HistoryByObjectId.Keys);
                validHistoryIds.UnionWith(
                    _documentModel.Objects
                        .Where(item => item.BlockDefinitionId != Guid.Empty)
                        .Select(item => item.Id));
                // Each prune copies the stale keys with ToList first, because removing while
                // enumerating the dictionary would throw.
                foreach (
                    var staleId in _layerExpansionState.Keys
                        .Where(id => !validLayerIds.Contains(id))
                        .ToList()) {

                    _layerExpansionState.Remove(staleId);
                }

                // Group expansion is keyed by a group and layer pair. The entry is dropped when
                // either one is gone.
                foreach (
                    var staleKey in _groupExpansionState.Keys
                        .Where(key =>
                            !validGroupIds.Contains(key.GroupId) ||
                            !validLayerIds.Contains(key.LayerId))
                        .ToList()) {

                    _groupExpansionState.Remove(staleKey);
                }

                foreach (
                    var staleId in _historyExpansionState.Keys
                        .Where(id => !validHistoryIds.Contains(id))
                        .ToList()) {

                    _historyExpansionState.Remove(staleId);
                }

                _selectedLayerIds.RemoveWhere(
                    layerId => !validLayerIds.Contains(layerId));

                _viewState.LayerFilter.SelectedLayerIds.RemoveWhere(
                    layerId => !validLayerIds.Contains(layerId));

                // A selected-trees scope whose selected layers have all been pruned falls back to
                // showing all layers.
                if (_viewState.LayerFilter.Scope ==
                        OutlinerLayerScopeMode.SelectedLayerTrees &&
                    _viewState.LayerFilter.SelectedLayerIds.Count == 0) {

                    _viewState.LayerFilter.Scope =
                        OutlinerLayerScopeMode.All;
                }

                // Selection is read fresh from the document rather than carried over from the
                // previous model.
                _selectedObjectIds.Clear();
                _selectedObjectIds.UnionWith(
                    _selectionController.Read(doc));
                    });
                UpdateFilterControlValues();
                // Filter controls are updated before the projection is rebuilt from the refreshed
                // model.
                RefreshProjection(refreshMetrics);
            }
            finally {
                refreshMetrics.ReportIfSlow();
            }
        }
    }
}
