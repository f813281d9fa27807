/*
 * Keeps the outliner tree in step with one document: it re-projects the loaded document model
 * through the current view state into a snapshot, swaps that snapshot into the tree, and builds
 * the status line from it. Document, hub and settings events do not rebuild directly; they merge
 * into pending structure or state changes and restart timers, so bursts of events collapse into
 * one refresh. Search typing takes the same debounced route through its own timer. Per-document
 * workspace state (filters, expansions, selection, isolation) is saved into a store and restored
 * once after a document is attached. AttachDocument wipes the previous document's state, then
 * applies the workspace, and only then subscribes to document events.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.UI;

namespace ObjectManager
{
    public sealed partial class ObjectOutlinerPanel : Panel, IPanel
    {
        /// <summary>
        /// Re-projects the already loaded model without reloading it. A caller running a larger
        /// refresh can pass its own metrics to collect these stages. When none is passed, this
        /// method creates the metrics and reports them itself.
        /// </summary>
        private void RefreshProjection(OutlinerRefreshMetrics metrics = null)
        {
            // With no model there is nothing to project, and the tree keeps whatever it shows.
            if (_documentModel == null)
            {
                return;
            }

            // True only when the metrics were created here. A caller-supplied object is then
            // reported by that caller rather than twice.
            var recordMetrics = metrics == null;
            // The label follows precedence: search, then filters, then reveal, else "projection".
            // Search text combined with a layer filter is labelled "search". In a deferred large
            // document, the recorded full object count is used rather than the loaded subset.
            metrics ??= new OutlinerRefreshMetrics(
                _viewState.HasSearch ? "search" : _viewState.HasFilters ? "filter" : _viewState.HasReveal ? "reveal" : "projection",
                1,
                250L)
            {
                ObjectCount = _largeDocumentObjectCount > 0 ? _largeDocumentObjectCount : _documentModel.Objects.Count,
                Deferred = _largeDocumentDeferred
            };
            // Counts are filled in for caller-supplied metrics too.
            PopulateRefreshMetricCounts(metrics, _documentModel);

            try
            {
                // The projection is computed before any UI change. If it throws, the tree and
                // _snapshot still hold the previous result. Group orders are passed as null when
                // there is no order store.
                var snapshot = metrics.Measure(OutlinerRefreshStage.Projection, () =>
                    OutlinerTreeProjector.Project(
                        _documentModel,
                        _icons,
                        _layerExpansionState,
                        _groupExpansionState,
                        _historyExpansionState,
                        _viewState,
                        _isolateState,
                        _selectedObjectIds,
                        _groupOrderStore?.GetOrders(_documentSerialNumber)));
                metrics.ProjectedRowCount = snapshot.Items.Count;
                metrics.Measure(OutlinerRefreshStage.DataStore, () =>
                {
                    // Raised only for the duration of the swap. The finally clears it even if the
                    // DataStore assignment throws.
                    _projectingTree = true;
                    try
                    {
                        // _snapshot is assigned before the roots are swapped, so code running
                        // during the swap sees the snapshot that matches the new rows. Cached
                        // visible selection rows refer to the old items and are invalidated.
                        _snapshot = snapshot;
                        InvalidateVisibleSelectionRows();
                        RunProgrammaticTreeMutation(() => _tree.DataStore = snapshot.Roots, reconcileAfterCompletion: true);
                    }
                    finally
                    {
                        _projectingTree = false;
                    }
                });
                // These steps run only after the tree holds the new rows, because selection sync,
                // the pending layer edit and filter navigation work on the new items.
                UpdateStatusText();
                SynchronizeSelectionFromDocument(metrics);
                BeginPendingLayerEdit();
                SchedulePendingFilterNavigation();
                UpdateToolbarButtonState();
            }
            finally
            {
                // The finally hands the metrics to ReportIfSlow even when projection or the swap
                // threw.
                if (recordMetrics)
                {
                    metrics.ReportIfSlow();
                }
            }
        }

        /// <summary>
        /// Does nothing when either argument is null.
        /// </summary>
        private static void PopulateRefreshMetricCounts(OutlinerRefreshMetrics metrics, OutlinerDocumentModel model)
        {
            if (metrics == null || model == null)
            {
                return;
            }
            metrics.LoadedObjectCount = model.Objects.Count;
            metrics.LayerCount = model.Layers.Count;
            metrics.GroupCount = model.Groups.Count;
            metrics.GroupMembershipCount = model.GroupMembershipCount;
        }

        /// <summary>
        /// Builds the status text in layers: the base counts, replaced entirely while loading is
        /// deferred, then an empty-result hint, then a hidden-selection suffix. Returns early until
        /// a snapshot and a model both exist.
        /// </summary>
        private void UpdateStatusText()
        {
            if (_snapshot == null || _documentModel == null)
            {
                return;
            }
            // With search, filters or reveal active, the text shows matched against total for both
            // objects and layers. Otherwise it shows the plain counts from the snapshot.
            _status.Text = _viewState.HasDiscoveryState
                ? OutlinerStrings.FormatFilteredStatus(_snapshot.ObjectCount, _documentModel.Objects.Count, _snapshot.LayerCount, _documentModel.Layers.Count)
                : OutlinerStrings.FormatObjectLayerStatus(_snapshot.ObjectCount, _snapshot.LayerCount);
            if (_largeDocumentDeferred)
            {
                _status.Text = _viewState.HasDiscoveryState
                    ? OutlinerStrings.FormatDeferredMatchStatus(_snapshot.ObjectCount, _documentModel.Objects.Count, _largeDocumentObjectCount)
                    : OutlinerStrings.FormatDeferredStatus(_documentModel.Objects.Count, _largeDocumentObjectCount);
            }
            // The hint is added only when not deferred. Precedence: the selected-only filter with
            // nothing selected, then no rows at all, else rows exist but none of them is an
            // object.
            if (!_largeDocumentDeferred && _viewState.HasDiscoveryState && _snapshot.ObjectCount == 0)
            {
                var hint = _viewState.ContentFilter.SelectedObjectsOnly && _selectedObjectIds.Count == 0
                    ? OutlinerStrings.NoSelectedObjectsHint
                    : _snapshot.Items.Count == 0
                    ? OutlinerStrings.NoMatchingItemsHint
                    : OutlinerStrings.NoMatchingObjectsHint;
                _status.Text += $"  |  {hint}";
            }
            // Example: 2 hidden selected objects and 1 hidden selected layer give 3. The reveal
            // button also needs an active discovery state, because without one there is nothing to
            // reveal past.
            var hiddenSelection = _hiddenSelectedObjectCount + _hiddenSelectedLayerCount;
            if (hiddenSelection > 0)
            {
                _status.Text += OutlinerStrings.FormatHiddenSelectionStatus(hiddenSelection);
            }
            if (_revealFilteredSelectionButton != null)
            {
                _revealFilteredSelectionButton.Visible = hiddenSelection > 0 && _viewState.HasDiscoveryState;
            }
            // The load-all button is shown exactly while loading is deferred.
            _loadAllObjectsButton.Visible = _largeDocumentDeferred;
        }

        /// <summary>
        /// Ignored while workspace state is being written into the search box, so a restore is not
        /// treated as typing. Any reveal in progress is cancelled and cleared.
        /// </summary>
        private void OnSearchTextChanged(object sender, System.EventArgs e)
        {
            if (_applyingWorkspaceState)
            {
                return;
            }
            CancelRevealNavigation();
            _viewState.ClearReveal();
            // When a search was active and the box is now blank, return navigation is prepared.
            // Any other edit cancels pending filter navigation.
            if (_viewState.HasSearch && string.IsNullOrWhiteSpace(_searchBox.Text))
            {
                PrepareFilterReturnNavigation();
            }
            else
            {
                CancelPendingFilterNavigation();
            }
            _viewState.ClearTemporaryFilterReveal();
            // Stop then Start restarts the countdown. Rapid typing therefore yields one refresh
            // after the last keystroke.
            _searchRefreshTimer.Stop();
            _searchRefreshTimer.Start();
        }

        /// <summary>
        /// The timer is stopped on its first tick, so each restart fires once. The view state takes
        /// the box text only here, after the debounce.
        /// </summary>
        private void OnSearchRefreshTimerElapsed(object sender, System.EventArgs e)
        {
            _searchRefreshTimer.Stop();
            if (_isClosing)
            {
                return;
            }
            _viewState.SearchText = _searchBox.Text;
            try
            {
                RefreshProjection();
            }
            catch (System.Exception ex)
            {
                // Errors are routed to the shared error display rather than escaping the timer
                // callback.
                HandleTreeRefreshError(ex);
            }
        }

        /// <summary>
        /// When the panel is hidden or the document is not ready, the request is dropped, not kept
        /// for later.
        /// </summary>
        private void RefreshTreeSafely(OutlinerStructureChange structureChange, int requestCount, string fallbackReason = null)
        {
            if (!_isPanelVisible || !IsDocumentReady(_documentSerialNumber))
            {
                return;
            }
            try
            {
                RefreshTree(structureChange, requestCount, fallbackReason);
            }
            catch (System.Exception ex)
            {
                HandleTreeRefreshError(ex);
            }
        }

        /// <summary>
        /// Puts the panel into an error state. Clearing _treeRefreshQueued lets later state changes
        /// use their own timer again. Emptying the tree and nulling _snapshot makes
        /// UpdateStatusText and RefreshObservedHistoryRows return early until a refresh succeeds.
        /// </summary>
        private void HandleTreeRefreshError(System.Exception exception)
        {
            _treeRefreshQueued = false;
            RhinoApp.WriteLine(OutlinerStrings.RefreshErrorLog);
            RhinoApp.WriteLine(exception.ToString());
            RunProgrammaticTreeMutation(
                () => _tree.DataStore = new TreeGridItemCollection(),
                reconcileAfterCompletion: true);
            _snapshot = null;
            InvalidateVisibleSelectionRows();
            _status.Text = OutlinerStrings.RefreshError;
            _loadAllObjectsButton.Visible = false;
        }

        /// <summary>
        /// Runs once per attached document; AttachDocument clears _workspaceStateApplied when the
        /// document changes. Without an initialized stored state, the defaults from
        /// ResetWorkspaceViewStateForDocument stay, and only the hub steps below run.
        /// </summary>
        private void ApplyWorkspaceState()
        {
            if (_workspaceStateApplied)
            {
                return;
            }
            _workspaceStateApplied = true;
            var state = _workspaceStore?.Get(_documentSerialNumber);
            if (state == null || !state.Initialized)
            {
                PublishGroupExpansionState();
                ApplyPendingCopiedGroupExpansions();
                ApplyPendingObservedHistory();
                return;
            }

            // Each dictionary is cleared before copying, so stored entries replace the in-memory
            // ones rather than merging with them.
            _layerExpansionState.Clear();
            foreach (var pair in state.LayerExpansion)
            {
                _layerExpansionState[pair.Key] = pair.Value;
            }
            _groupExpansionState.Clear();
            foreach (var pair in state.GroupExpansion)
            {
                _groupExpansionState[pair.Key] = pair.Value;
            }
            _historyExpansionState.Clear();
            foreach (var pair in state.HistoryExpansion)
            {
                _historyExpansionState[pair.Key] = pair.Value;
            }
            _forceFullObjectLoad = state.WasFullyLoaded;

            _viewState.SearchText = state.SearchText;
            _viewState.LayerFilter.Scope = state.LayerScope;
            _viewState.LayerFilter.Visibility = state.LayerVisibility;
            _viewState.LayerFilter.Lock = state.LayerLock;
            _viewState.LayerFilter.Occupancy = state.LayerOccupancy;
            _viewState.LayerFilter.SelectedLayerIds.Clear();
            _viewState.LayerFilter.SelectedLayerIds.UnionWith(state.FilterLayerIds);
            _viewState.ContentFilter.ObjectTypes.Clear();
            _viewState.ContentFilter.ObjectTypes.UnionWith(state.ObjectTypes);
            _viewState.ContentFilter.FavoritesOnly = state.FavoritesOnly;
            _viewState.ContentFilter.SelectedObjectsOnly = state.SelectedObjectsOnly;
            _viewState.ContentFilter.UserNamedOnly = state.UserNamedOnly;
            _viewState.DisplayMode = state.DisplayMode;
            _viewState.CompactHistory = state.CompactHistory;

            // The selection sets are restored from the saved ids in the same clear-then-union way.
            _selectedObjectIds.Clear();
            _selectedObjectIds.UnionWith(state.SelectedObjectIds);
            _selectedLayerIds.Clear();
            _selectedLayerIds.UnionWith(state.SelectedLayerIds);
            _isolateState.Restore(state.Isolation);

            // The flag makes OnSearchTextChanged ignore the box update. The finally resets it even
            // if a control update throws.
            _applyingWorkspaceState = true;
            try
            {
                // A null saved search becomes an empty box.
                _searchBox.Text = state.SearchText ?? string.Empty;
                if (_historyStackButton != null)
                {
                    _historyStackButton.Checked = state.CompactHistory;
                }
                UpdateFilterControlValues();
                UpdateDisplayModePresentation();
            }
            finally
            {
                _applyingWorkspaceState = false;
            }
            // Expansions are published to the hub first. Then pending copied-group expansions and
            // observed history are applied on top of the restored values.
            PublishGroupExpansionState();
            ApplyPendingCopiedGroupExpansions();
            ApplyPendingObservedHistory();
        }

        /// <summary>
        /// Keeps the local dictionary and the hub's copy for this document in step. The hub is
        /// optional.
        /// </summary>
        private void SetGroupExpansionState(OutlinerGroupSliceKey key, bool expanded)
        {
            _groupExpansionState[key] = expanded;
            _relationshipHub?.SetGroupExpansionState(_documentSerialNumber, key, expanded);
        }

        /// <summary>
        /// Replaces the hub's whole expansion map for this document, not single entries.
        /// </summary>
        private void PublishGroupExpansionState()
        {
            _relationshipHub?.ReplaceGroupExpansionState(_documentSerialNumber, _groupExpansionState);
        }

        /// <summary>
        /// Events for another document, or events arriving while closing, are ignored. The
        /// relations come from the event itself, so the result of the hub call is discarded.
        /// </summary>
        private void OnGroupsCopied(object sender, OutlinerGroupsCopiedEventArgs e)
        {
            if (e == null || e.TargetDocumentSerialNumber != _documentSerialNumber || _isClosing)
            {
                return;
            }
            ApplyCopiedGroupExpansions(e.Relations);
            _relationshipHub?.TakePendingCopiedGroups(_documentSerialNumber);
        }

        private void ApplyPendingCopiedGroupExpansions()
        {
            // A missing hub yields null, which ApplyCopiedGroupExpansions treats as empty.
            ApplyCopiedGroupExpansions(_relationshipHub?.TakePendingCopiedGroups(_documentSerialNumber));
        }

        /// <summary>
        /// Merges the observed relations, then collects their distinct non-empty object ids.
        /// </summary>
        private void OnHistoryObserved(object sender, OutlinerHistoryObservedEventArgs e)
        {
            if (e == null || e.DocumentSerialNumber != _documentSerialNumber || _isClosing)
            {
                return;
            }
            MergeObservedHistory(e.Relations);
            _relationshipHub?.TakePendingHistory(_documentSerialNumber);
            var observedIds = e.Relations
                .Where(item => item != null)
                .Select(item => item.ObjectId)
                .Where(id => id != System.Guid.Empty)
                .Distinct()
                .ToList();

            // The ids are captured as a list first. The row refresh is posted with AsyncInvoke and
            // runs later on the UI loop.
            Application.Instance.AsyncInvoke(() => RefreshObservedHistoryRows(observedIds));
        }

        private void RefreshObservedHistoryRows(IList<System.Guid> objectIds)
        {
            // Bails out when closing, hidden, a tree refresh is queued, or there is no model or
            // snapshot.
            if (_isClosing || !_isPanelVisible || _treeRefreshQueued || _documentModel == null || _snapshot == null)
            {
                return;
            }
            // Only ids present in the loaded model are kept. For example, 3 ids with 1 loaded
            // leaves 1.
            var loadedObjectIds = (objectIds ?? System.Array.Empty<System.Guid>())
                .Where(_documentModel.ObjectsById.ContainsKey)
                .ToList();
            if (loadedObjectIds.Count == 0)
            {
                return;
            }

            // In compact history mode the whole projection is rebuilt instead of updating rows
            // object by object.
            if (_viewState.CompactHistory)
            {
                RefreshProjection();
                return;
            }

            foreach (var objectId in loadedObjectIds)
            {
                RefreshObjectRelationships(objectId);
            }
        }

        private void ApplyPendingObservedHistory()
        {
            MergeObservedHistory(_relationshipHub?.TakePendingHistory(_documentSerialNumber));
        }

        /// <summary>
        /// Each record is merged with its cached one: parent and child ids are the union of
        /// observed and cached, observed first, with empty ids and duplicates dropped. Example:
        /// cached parents {A} and observed {B, A} give {B, A}. Null records, empty ids and records
        /// without relations are skipped.
        /// </summary>
        private void MergeObservedHistory(IEnumerable<OutlinerHistoryModel> relations)
        {
            foreach (var observed in relations ?? System.Linq.Enumerable.Empty<OutlinerHistoryModel>())
            {
                if (observed == null || observed.ObjectId == System.Guid.Empty || !observed.HasRelations)
                {
                    continue;
                }

                _historyCache.TryGetValue(observed.ObjectId, out var existing);
                var merged = new OutlinerHistoryModel
                {
                    ObjectId = observed.ObjectId,
                    ParentIds = observed.ParentIds
                        .Concat(existing?.ParentIds ?? System.Array.Empty<System.Guid>())
                        .Where(id => id != System.Guid.Empty)
                        .Distinct()
                        .ToList(),
                    ChildIds = observed.ChildIds
                        .Concat(existing?.ChildIds ?? System.Array.Empty<System.Guid>())
                        .Where(id => id != System.Guid.Empty)
                        .Distinct()
                        .ToList()
                };
                _historyCache[merged.ObjectId] = merged;
                // The record's parents gained a child, so a "no History" remembered for them is
                // dropped and their History is read again.
                _resolvedHistoryObjectIds.ExceptWith(observed.ParentIds);
                // The merged id joins _protectedHistoryObjectIds. The model's map is updated only
                // for objects the model has loaded.
                _protectedHistoryObjectIds.Add(merged.ObjectId);
                if (_documentModel != null && _documentModel.ObjectsById.ContainsKey(merged.ObjectId))
                {
                    _documentModel.HistoryByObjectId[merged.ObjectId] = merged;
                }
            }
        }

        /// <summary>
        /// Each relation maps target layer ids to expanded flags, keyed by group id plus layer id.
        /// Entries go into local and hub state. They are also written onto a matching row of the
        /// current snapshot, so the visible tree follows without reprojection. The workspace is
        /// captured only if at least one entry was applied.
        /// </summary>
        private void ApplyCopiedGroupExpansions(IEnumerable<OutlinerCopiedGroupRelation> relations)
        {
            var applied = false;
            foreach (var relation in relations ?? System.Linq.Enumerable.Empty<OutlinerCopiedGroupRelation>())
            {
                if (relation == null || relation.TargetGroupId == System.Guid.Empty)
                {
                    continue;
                }
                foreach (var pair in relation.ExpansionByTargetLayerId)
                {
                    var key = new OutlinerGroupSliceKey(relation.TargetGroupId, pair.Key);
                    SetGroupExpansionState(key, pair.Value);
                    if (_snapshot != null && _snapshot.GroupSliceItems.TryGetValue(key, out var item))
                    {
                        item.Expanded = pair.Value;
                    }
                    applied = true;
                }
            }
            if (applied)
            {
                CaptureWorkspaceState();
            }
        }

        /// <summary>
        /// Skipped with no store or a serial number of 0. Each call builds a fresh state, falling
        /// back to the previously saved values where the panel has no current data.
        /// </summary>
        private void CaptureWorkspaceState()
        {
            if (_workspaceStore == null || _documentSerialNumber == 0)
            {
                return;
            }

            var previous = _workspaceStore.Get(_documentSerialNumber);
            // WasFullyLoaded follows _fullObjectLoadCompleted when a model exists and keeps the
            // previous value otherwise. LastObjectCount uses the large-document count when
            // positive, else the model's count, else the previous count, else 0. Isolation keeps
            // the previous value when the snapshot is null.
            var state = new OutlinerWorkspaceState
            {
                Initialized = true,
                WasFullyLoaded = (_documentModel != null && _fullObjectLoadCompleted)
                    || (_documentModel == null && previous != null && previous.WasFullyLoaded),
                LastObjectCount = System.Math.Max(
                    0,
                    _largeDocumentObjectCount > 0
                        ? _largeDocumentObjectCount
                        : _documentModel?.Objects.Count ?? previous?.LastObjectCount ?? 0),
                LastProjectedRowCount = System.Math.Max(
                    0,
                    _snapshot?.Items.Count ?? previous?.LastProjectedRowCount ?? 0),
                SearchText = _searchBox?.Text ?? _viewState.SearchText,
                LayerScope = _viewState.LayerFilter.Scope,
                LayerVisibility = _viewState.LayerFilter.Visibility,
                LayerLock = _viewState.LayerFilter.Lock,
                LayerOccupancy = _viewState.LayerFilter.Occupancy,
                FavoritesOnly = _viewState.ContentFilter.FavoritesOnly,
                SelectedObjectsOnly = _viewState.ContentFilter.SelectedObjectsOnly,
                UserNamedOnly = _viewState.ContentFilter.UserNamedOnly,
                DisplayMode = _viewState.DisplayMode,
                CompactHistory = _viewState.CompactHistory,
                Isolation = _isolateState.CreateSnapshot() ?? previous?.Isolation
            };
            foreach (var pair in _layerExpansionState)
            {
                state.LayerExpansion[pair.Key] = pair.Value;
            }
            foreach (var pair in _groupExpansionState)
            {
                state.GroupExpansion[pair.Key] = pair.Value;
            }
            foreach (var pair in _historyExpansionState)
            {
                state.HistoryExpansion[pair.Key] = pair.Value;
            }
            state.FilterLayerIds.UnionWith(_viewState.LayerFilter.SelectedLayerIds);
            state.ObjectTypes.UnionWith(_viewState.ContentFilter.ObjectTypes);
            state.SelectedLayerIds.UnionWith(_selectedLayerIds);

            // Selected objects are read from the live document while it exists, otherwise from the
            // panel's own set.
            var document = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (document != null)
            {
                state.SelectedObjectIds.UnionWith(_selectionController.Read(document));
            }
            else
            {
                state.SelectedObjectIds.UnionWith(_selectedObjectIds);
            }

            // The hub's expansion map is republished after every capture.
            _workspaceStore.Set(_documentSerialNumber, state);
            PublishGroupExpansionState();
        }

        /// <summary>
        /// Returns early only when the serial is unchanged and events are attached. The same serial
        /// without events therefore finishes a previously skipped attach. On a change, the gesture
        /// and reference pointer end before events are detached.
        /// </summary>
        private void AttachDocument(uint documentSerialNumber)
        {
            if (_documentSerialNumber == documentSerialNumber && _documentEvents != null)
            {
                return;
            }

            var documentChanged = _documentSerialNumber != documentSerialNumber;
            if (documentChanged)
            {
                EndStateGesture();
                CancelReferencePointer();
            }
            DetachDocumentEvents();
            _documentSerialNumber = documentSerialNumber;
            if (documentChanged)
            {
                // Every piece of per-document state is wiped, so nothing from the previous
                // document leaks into the next one. _nameEditGeneration is bumped rather than
                // reset.
                _documentModel = null;
                _snapshot = null;
                InvalidateVisibleSelectionRows();
                _provisionalNames.Clear();
                _layerExpansionState.Clear();
                _groupExpansionState.Clear();
                _historyExpansionState.Clear();
                ResetWorkspaceViewStateForDocument();
                CancelPendingFilterNavigation();
                _selectedObjectIds.Clear();
                _selectedLayerIds.Clear();
                _primaryLayerId = System.Guid.Empty;
                _pendingEditLayerId = System.Guid.Empty;
                _nameEditGeneration++;
                _activeNameEditTarget = null;
                _primaryNameEditTarget = null;
                _forceFullObjectLoad = false;
                _fullObjectLoadCompleted = false;
                _workspaceStateApplied = false;
                _largeDocumentDeferred = false;
                _largeDocumentObjectCount = 0;
                _loadedLargeLayerIndices.Clear();
                _missingSelectedObjectIds.Clear();
                _pendingStructureChange.Clear();
                _treeRefreshRequestCount = 0;
                CancelHistoryInspection(clearCache: true);
                ResetIsolateTracking();
                CancelRevealNavigation();
            }

            // If hidden, not ready or missing, the serial is recorded but the workspace is not
            // applied and events are not attached. A later call with the same serial completes the
            // attach.
            if (!_isPanelVisible || !IsDocumentReady(documentSerialNumber) || RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber) == null)
            {
                return;
            }

            // The workspace is applied before subscribing, so no document event is handled against
            // unrestored state.
            ApplyWorkspaceState();
            _documentEvents = new DocumentEventBridge(documentSerialNumber);
            _documentEvents.StructureChanged += OnDocumentStructureChanged;
            _documentEvents.StateChanged += OnDocumentStateChanged;
            _documentEvents.SelectionChanged += OnDocumentSelectionChanged;
            _documentEvents.CurrentLayerChanged += OnDocumentCurrentLayerChanged;
        }

        /// <summary>
        /// Sets defaults: empty search, filters reset, All display mode, compact history on,
        /// reveals cleared. The controls are updated under _applyingWorkspaceState so they raise no
        /// refresh.
        /// </summary>
        private void ResetWorkspaceViewStateForDocument()
        {
            _viewState.SearchText = string.Empty;
            _viewState.LayerFilter.Reset();
            _viewState.ContentFilter.Reset();
            _viewState.DisplayMode = OutlinerDisplayMode.All;
            _viewState.CompactHistory = true;
            _viewState.ClearReveal();
            _viewState.ClearTemporaryFilterReveal();
            _applyingWorkspaceState = true;
            try
            {
                if (_searchBox != null)
                {
                    _searchBox.Text = string.Empty;
                }
                if (_historyStackButton != null)
                {
                    _historyStackButton.Checked = true;
                }
                UpdateFilterControlValues();
                UpdateDisplayModePresentation();
            }
            finally
            {
                _applyingWorkspaceState = false;
            }
        }

        /// <summary>
        /// Does nothing when no bridge is attached. Otherwise it unsubscribes all four handlers,
        /// disposes the bridge and nulls the field.
        /// </summary>
        private void DetachDocumentEvents()
        {
            if (_documentEvents == null)
            {
                return;
            }
            _documentEvents.StructureChanged -= OnDocumentStructureChanged;
            _documentEvents.StateChanged -= OnDocumentStateChanged;
            _documentEvents.SelectionChanged -= OnDocumentSelectionChanged;
            _documentEvents.CurrentLayerChanged -= OnDocumentCurrentLayerChanged;
            _documentEvents.Dispose();
            _documentEvents = null;
        }

        private void OnDocumentStructureChanged(object sender, OutlinerStructureChange change)
        {
            QueueStructureRefresh(change);
        }

        /// <summary>
        /// Empty changes are ignored. Any active state change is merged into a fresh change along
        /// with the incoming one, so its parts are queued again.
        /// </summary>
        private void OnDocumentStateChanged(object sender, OutlinerStateChange change)
        {
            if (change == null || change.IsEmpty)
            {
                return;
            }
            var combined = new OutlinerStateChange();
            combined.Merge(change);
            if (_activeStateChange != null)
            {
                combined.Merge(_activeStateChange);
            }
            QueueStateRefresh(combined);
        }

        private void OnFavoriteGroupsChanged(object sender, FavoriteGroupsChangedEventArgs e)
        {
            if (e == null || e.DocumentSerialNumber != _documentSerialNumber)
            {
                return;
            }
            QueueStateRefresh(new OutlinerStateChange().AddFavoriteGroups(e.GroupIds));
        }

        /// <summary>
        /// The checks are repeated inside the async callback, because the document, visibility or
        /// model can change before it runs.
        /// </summary>
        private void OnGroupOrderChanged(object sender, GroupOrderChangedEventArgs e)
        {
            if (e == null || e.DocumentSerialNumber != _documentSerialNumber || _isClosing || !_isPanelVisible)
            {
                return;
            }
            Application.Instance.AsyncInvoke(() =>
            {
                if (_isClosing || !_isPanelVisible || e.DocumentSerialNumber != _documentSerialNumber || _documentModel == null)
                {
                    return;
                }
                RefreshProjection();
            });
        }

        private void OnOutlinerNamesChanged(object sender, OutlinerNamesChangedEventArgs e)
        {
            if (e == null || e.DocumentSerialNumber != _documentSerialNumber)
            {
                return;
            }

            // Group renames, or more than 256 object ids, trigger a full refresh. Smaller object
            // batches become per-object attribute changes.
            if (e.GroupIds.Count > 0 || e.ObjectIds.Count > 256)
            {
                QueueTreeRefresh();
                return;
            }

            var document = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            if (document == null)
            {
                return;
            }

            var change = new OutlinerStructureChange();
            foreach (var objectId in e.ObjectIds)
            {
                var docObject = document.Objects.FindId(objectId);
                // Missing or deleted objects are skipped. If none remain, nothing is queued.
                if (docObject == null || docObject.IsDeleted)
                {
                    continue;
                }
                change.AddObject(
                    OutlinerStructureChangeKind.ObjectAttributes,
                    objectId,
                    new[] { docObject.Attributes.LayerIndex },
                    docObject.Attributes.GetGroupList());
            }
            if (!change.IsEmpty)
            {
                QueueStructureRefresh(change);
            }
        }

        private void OnAppSettingsChanged(object sender, System.EventArgs e)
        {
            // A refresh is queued only when RefreshTheme returns true and the panel is open and
            // visible.
            if (!_icons.RefreshTheme() || _isClosing || !_isPanelVisible)
            {
                return;
            }
            QueueTreeRefresh();
        }

        private void OnDocumentCurrentLayerChanged(object sender, System.EventArgs e)
        {
            QueueStateRefresh(new OutlinerStateChange { CurrentLayerChanged = true });
        }

        private void OnDocumentSelectionChanged(object sender, System.EventArgs e)
        {
            // Ignored while the panel itself is pushing selection to the document.
            if (_syncingDocumentSelection)
            {
                return;
            }
            QueueSelectionRefresh();
        }

        private void QueueTreeRefresh()
        {
            QueueStructureRefresh(OutlinerStructureChange.Full(OutlinerStructureChangeKind.ExplicitFull));
        }

        /// <summary>
        /// A structure change supersedes pending state work. Pending state is cleared, and if any
        /// was pending or active, the refresh is forced full so those state updates are not lost.
        /// Otherwise changes merge into one pending change.
        /// </summary>
        private void QueueStructureRefresh(OutlinerStructureChange change)
        {
            if (change == null || change.IsEmpty || _isClosing || !_isPanelVisible || !IsDocumentReady(_documentSerialNumber))
            {
                return;
            }
            var hadPendingState = !_pendingStateChange.IsEmpty || _activeStateChange != null;
            ClearPendingStateRefresh();
            _pendingStructureChange.Merge(change);
            if (hadPendingState)
            {
                _pendingStructureChange.ForceFull(OutlinerStructureChangeKind.ExplicitFull);
            }
            _treeRefreshQueued = true;
            _treeRefreshRequestCount++;
            _treeRefreshTimer.Stop();
            // Eto timer intervals are in seconds: 0.2 for a full refresh, 0.075 for an incremental
            // one. Restarting the timer coalesces bursts.
            _treeRefreshTimer.Interval = _pendingStructureChange.RequiresFullRefresh ? 0.2 : 0.075;
            _treeRefreshTimer.Start();
        }

        /// <summary>
        /// Empty changes are ignored, as are changes arriving while closing, hidden or not ready.
        /// </summary>
        private void QueueStateRefresh(OutlinerStateChange change)
        {
            if (change == null || change.IsEmpty || _isClosing || !_isPanelVisible || !IsDocumentReady(_documentSerialNumber))
            {
                return;
            }
            // While a tree refresh is queued, the state change is not stored; the queued refresh
            // is forced full at 0.2 seconds instead.
            if (_treeRefreshQueued)
            {
                _pendingStructureChange.ForceFull(OutlinerStructureChangeKind.ExplicitFull);
                _treeRefreshRequestCount++;
                _treeRefreshTimer.Stop();
                _treeRefreshTimer.Interval = 0.2;
                _treeRefreshTimer.Start();
                return;
            }
            // Otherwise the change merges into the pending state, and the state timer restarts.
            _pendingStateChange.Merge(change);
            _stateRefreshRequestCount++;
            _stateRefreshTimer.Stop();
            _stateRefreshTimer.Start();
        }
    }
}
