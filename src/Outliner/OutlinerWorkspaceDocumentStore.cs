/*
 * Keeps per-document outliner workspace state, keyed by each document's runtime serial number, and
 * keeps it in step with Rhino's isolate commands, saves, opens and closes through application
 * events hooked in the constructor and unhooked in Dispose. Isolate and IsolateLock runs are
 * followed by a tracker whose snapshot becomes the stored isolation, while successful Unisolate
 * runs clear it. Before a full save, objects suppressed by an active isolation are temporarily
 * shown or unlocked, then re-hidden or re-locked when the save or the next command ends. After a
 * file opens, the archived selection is re-applied and any archived isolation undone on an idle
 * tick when no command runs.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner
{
    /// <summary>
    /// Must be disposed to detach its handlers from Rhino's static events; until then those events
    /// keep the instance alive and keep calling it.
    /// </summary>
    internal sealed class OutlinerWorkspaceDocumentStore : IDisposable
    {
        /// <summary>
        /// Request staged ahead of an Isolate or IsolateLock command, kept with the mode it was
        /// staged for so that a request for one mode is never handed to the other.
        /// </summary>
        private sealed class StagedIsolation
        {
            public StagedIsolation(OutlinerIsolationMode mode, OutlinerIsolateRequest request)
            {
                Mode = mode;
                // Stored as a new request object rather than the caller's instance.
                Request = CloneRequest(request);
            }

            public OutlinerIsolationMode Mode { get; }
            public OutlinerIsolateRequest? Request { get; }
        }

        /// <summary>
        /// One save in progress: the isolation captured when saving began and the ids whose hidden
        /// or locked status the save actually lifted, so that only those objects are re-hidden or
        /// re-locked afterwards.
        /// </summary>
        private sealed class SaveSuspension
        {
            public SaveSuspension(OutlinerIsolateSnapshot? isolation)
            {
                Isolation = isolation?.Clone();
            }

            public OutlinerIsolateSnapshot? Isolation { get; }
            public HashSet<Guid> ChangedObjects { get; } = new HashSet<Guid>();
        }

        private bool _disposed;
        private readonly object _sync = new object();
        /// <summary>
        /// Workspace state per document; Get and Set hand out and take in clones, while
        /// UpdateIsolation and Read change or replace the stored instance directly.
        /// </summary>
        private readonly Dictionary<uint, OutlinerWorkspaceState> _statesByDocument = new Dictionary<uint, OutlinerWorkspaceState>();
        /// <summary>
        /// Tracker of the latest Isolate or IsolateLock run per document, created when the command
        /// starts and dropped by a matching successful Unisolate, by Read or on close.
        /// </summary>
        private readonly Dictionary<uint, OutlinerIsolateState> _isolateTrackers = new Dictionary<uint, OutlinerIsolateState>();
        /// <summary>
        /// Requests from StageIsolationRequest, read without removal at command start and dropped
        /// when an isolate or successful unisolate command ends.
        /// </summary>
        private readonly Dictionary<uint, StagedIsolation> _stagedIsolation = new Dictionary<uint, StagedIsolation>();
        /// <summary>
        /// Present from the start of a full save that found an active isolation until
        /// RestoreSaveSuspension; while present, OnAttributesChanged ignores the show and unlock
        /// edits the save makes.
        /// </summary>
        private readonly Dictionary<uint, SaveSuspension> _saveSuspensions = new Dictionary<uint, SaveSuspension>();
        /// <summary>
        /// Opened documents with an initialized state whose selection and archived isolation still
        /// wait to be applied on idle.
        /// </summary>
        private readonly HashSet<uint> _pendingRestoreDocuments = new HashSet<uint>();
        /// <summary>
        /// Isolation snapshots read from archives, kept out of the state so that RestoreWorkspace
        /// can show or unlock their suppressed objects after opening.
        /// </summary>
        private readonly Dictionary<uint, OutlinerIsolateSnapshot> _legacyIsolation = new Dictionary<uint, OutlinerIsolateSnapshot>();

        public OutlinerWorkspaceDocumentStore()
        {
            Command.BeginCommand += OnCommandStarted;
            Command.EndCommand += OnCommandEnded;
            RhinoDoc.BeginSaveDocument += OnBeginSaveDocument;
            RhinoDoc.EndSaveDocument += OnEndSaveDocument;
            RhinoDoc.EndOpenDocumentInitialViewUpdate += OnDocumentOpened;
            RhinoDoc.CloseDocument += OnDocumentClosed;
            RhinoApp.Idle += OnRhinoIdle;
            RhinoDoc.ModifyObjectAttributes += OnAttributesChanged;
        }

        /// <summary>
        /// Returns a clone, so callers can change the result without touching stored state; null
        /// when the document has no state.
        /// </summary>
        public OutlinerWorkspaceState? Get(uint documentSerialNumber)
        {
            lock (_sync)
            {
                return _statesByDocument.TryGetValue(documentSerialNumber, out OutlinerWorkspaceState? state)
                    ? state.Clone()
                    : null;
            }
        }

        /// <summary>
        /// Serial number 0 and null state are ignored; a clone is stored, so later edits to the
        /// argument are not seen here.
        /// </summary>
        public void Set(uint documentSerialNumber, OutlinerWorkspaceState state)
        {
            if (documentSerialNumber == 0 || state is null)
                return;

            lock (_sync)
            {
                _statesByDocument[documentSerialNumber] = state.Clone();
            }
        }

        /// <summary>
        /// Marks the state initialized and stores a copy of the snapshot, a null snapshot clearing
        /// the isolation. A null id list leaves the stored selection unchanged, whereas an empty
        /// list clears it; Guid.Empty ids are dropped.
        /// </summary>
        public void UpdateIsolation(
            RhinoDoc? doc,
            OutlinerIsolateSnapshot? isolation,
            IEnumerable<Guid>? selectedObjectIds = null)
        {
            if (doc is null)
                return;

            lock (_sync)
            {
                OutlinerWorkspaceState state = GetOrCreateState(doc.RuntimeSerialNumber);
                state.Initialized = true;
                state.Isolation = isolation?.Clone();

                if (selectedObjectIds is not null)
                {
                    state.SelectedObjectIds.Clear();
                    state.SelectedObjectIds.UnionWith(selectedObjectIds.Where(id => id != Guid.Empty));
                }
            }
        }

        /// <summary>
        /// Replaces whatever was staged for the document, whatever its mode; serial number 0, mode
        /// None and null requests are ignored.
        /// </summary>
        public void StageIsolationRequest(
            uint documentSerialNumber,
            OutlinerIsolationMode mode,
            OutlinerIsolateRequest? request)
        {
            if (documentSerialNumber == 0 || mode == OutlinerIsolationMode.None || request is null)
                return;

            lock (_sync)
            {
                _stagedIsolation[documentSerialNumber] = new StagedIsolation(mode, request);
            }
        }

        /// <summary>
        /// Returns a copy of the staged request only if it was staged for the same mode; the staged
        /// entry stays in place.
        /// </summary>
        public OutlinerIsolateRequest? PeekIsolationRequest(
            uint documentSerialNumber,
            OutlinerIsolationMode mode)
        {
            lock (_sync)
            {
                return _stagedIsolation.TryGetValue(documentSerialNumber, out StagedIsolation? staged)
                    && staged.Mode == mode
                    ? CloneRequest(staged.Request)
                    : null;
            }
        }

        /// <summary>
        /// Encodes a clone of the document's state, or passes null to the codec when there is no
        /// document or no stored state.
        /// </summary>
        public void Write(RhinoDoc? doc, BinaryArchiveWriter archive)
        {
            OutlinerWorkspaceState? state = doc is null ? null : Get(doc.RuntimeSerialNumber);
            OutlinerWorkspaceCodec.Write(archive, state);
        }

        /// <summary>
        /// The decoded state replaces any stored one. Archived isolation is moved into
        /// _legacyIsolation and cleared from the state, so live isolation starts empty; either way
        /// a tracker left from before the read is dropped.
        /// </summary>
        public void Read(RhinoDoc? doc, BinaryArchiveReader archive)
        {
            if (doc is null)
                return;

            OutlinerWorkspaceState state = OutlinerWorkspaceCodec.Read(archive);
            lock (_sync)
            {
                _statesByDocument[doc.RuntimeSerialNumber] = state;
                if (state.Isolation is not null)
                {
                    _legacyIsolation[doc.RuntimeSerialNumber] = state.Isolation;
                    state.Isolation = null;
                    _isolateTrackers.Remove(doc.RuntimeSerialNumber);
                }
                else
                {
                    _isolateTrackers.Remove(doc.RuntimeSerialNumber);
                }
            }
        }

        /// <summary>
        /// A second call does nothing; every handler hooked in the constructor is detached before
        /// the maps are cleared.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Command.BeginCommand -= OnCommandStarted;
            Command.EndCommand -= OnCommandEnded;
            RhinoDoc.BeginSaveDocument -= OnBeginSaveDocument;
            RhinoDoc.EndSaveDocument -= OnEndSaveDocument;
            RhinoDoc.EndOpenDocumentInitialViewUpdate -= OnDocumentOpened;
            RhinoDoc.CloseDocument -= OnDocumentClosed;
            RhinoApp.Idle -= OnRhinoIdle;
            RhinoDoc.ModifyObjectAttributes -= OnAttributesChanged;
            lock (_sync)
            {
                _statesByDocument.Clear();
                _isolateTrackers.Clear();
                _stagedIsolation.Clear();
                _saveSuspensions.Clear();
                _pendingRestoreDocuments.Clear();
                _legacyIsolation.Clear();
            }
        }

        /// <summary>
        /// Runs only for Isolate and IsolateLock; a new tracker replaces any earlier one and starts
        /// with the request staged for this mode, or null when none matches.
        /// </summary>
        private void OnCommandStarted(object? sender, CommandEventArgs? e)
        {
            if (e is null || !TryGetStartIsolationMode(e, out OutlinerIsolationMode mode))
                return;

            RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(e.DocumentRuntimeSerialNumber);
            if (doc is null)
                return;

            OutlinerIsolateRequest? stagedRequest = PeekIsolationRequest(
                e.DocumentRuntimeSerialNumber,
                mode);
            lock (_sync)
            {
                OutlinerIsolateState tracker = new OutlinerIsolateState();
                tracker.BeginNativeIsolation(doc, stagedRequest, mode);
                _isolateTrackers[e.DocumentRuntimeSerialNumber] = tracker;
            }
        }

        /// <summary>
        /// Every command end first undoes a save suspension still registered for the document, so
        /// objects lifted for a save are back in isolation once a command finishes.
        /// </summary>
        private void OnCommandEnded(object? sender, CommandEventArgs? e)
        {
            if (e is null)
                return;

            uint documentSerialNumber = e.DocumentRuntimeSerialNumber;
            RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber);
            if (doc is not null)
                RestoreSaveSuspension(doc);

            // An isolate run completes its tracker with whether the command succeeded; the
            // tracker's snapshot, or null when none exists, is stored with the current selection
            // and the staged request is consumed.
            if (TryGetStartIsolationMode(e, out OutlinerIsolationMode startedMode))
            {
                OutlinerIsolateSnapshot? snapshot = null;
                lock (_sync)
                {
                    if (_isolateTrackers.TryGetValue(documentSerialNumber, out OutlinerIsolateState? tracker))
                    {
                        tracker.CompleteNativeIsolation(doc, e.CommandResult == Result.Success);
                        snapshot = tracker.CreateSnapshot();
                    }

                    _stagedIsolation.Remove(documentSerialNumber);
                }

                UpdateIsolation(doc, snapshot, ReadSelectedObjectIds(doc));
            }
            else if (TryGetEndIsolationMode(e, out OutlinerIsolationMode endedMode)
                     && e.CommandResult == Result.Success)
            {
                lock (_sync)
                {
                    // A successful unisolate of the other mode leaves an active tracker alone:
                    // with IsolateLock active, a successful Unisolate returns here and the lock
                    // isolation is kept.
                    if (_isolateTrackers.TryGetValue(documentSerialNumber, out OutlinerIsolateState? tracker)
                        && tracker.IsActive
                        && tracker.Mode != endedMode)
                    {
                        return;
                    }

                    // Otherwise the tracker and staged request are dropped and the stored
                    // isolation cleared, even when there was no tracker.
                    _isolateTrackers.Remove(documentSerialNumber);
                    _stagedIsolation.Remove(documentSerialNumber);
                }
                UpdateIsolation(doc, null, ReadSelectedObjectIds(doc));
            }
        }

        /// <summary>
        /// Export of selected objects is skipped, both here and in OnEndSaveDocument.
        /// </summary>
        private void OnBeginSaveDocument(object? sender, DocumentSaveEventArgs? e)
        {
            if (e is null || e.ExportSelected)
                return;

            RhinoDoc? doc = e.Document;
            OutlinerWorkspaceState? state = doc is null ? null : Get(doc.RuntimeSerialNumber);
            // The live tracker's snapshot wins over the stored isolation; nothing is suspended
            // unless the chosen snapshot is active.
            OutlinerIsolateSnapshot? captured = doc is not null
                   && _isolateTrackers.TryGetValue(doc.RuntimeSerialNumber, out OutlinerIsolateState? tracker)
                ? tracker.CreateSnapshot()
                : state?.Isolation;
            if (doc is null || captured is null || !captured.IsActive)
                return;

            // The stored selection is refreshed from the document before any object is shown or
            // unlocked.
            state ??= new OutlinerWorkspaceState { Initialized = true };
            state.SelectedObjectIds.Clear();
            state.SelectedObjectIds.UnionWith(ReadSelectedObjectIds(doc));
            Set(doc.RuntimeSerialNumber, state);

            // Registered before any object changes, so the catch branch can undo partial work and
            // OnAttributesChanged ignores these edits.
            SaveSuspension suspension = new SaveSuspension(captured);
            lock (_sync)
            {
                _saveSuspensions[doc.RuntimeSerialNumber] = suspension;
            }

            // With undo recording off and the modified flag put back in finally, lifting the
            // isolation adds no undo steps and does not mark the document changed.
            bool wasModified = doc.Modified;
            bool undoRecordingWasEnabled = doc.UndoRecordingEnabled;
            try
            {
                doc.UndoRecordingEnabled = false;
                // Only objects that still exist and are hidden in Visibility mode or locked in
                // Lock mode are touched, and only ids whose Show or Unlock returned true are
                // recorded.
                foreach (Guid id in captured.SuppressedObjectIds)
                {
                    RhinoObject? rhinoObject = doc.Objects.FindId(id);
                    if (rhinoObject is null || rhinoObject.IsDeleted)
                        continue;

                    if (captured.Mode == OutlinerIsolationMode.Visibility && rhinoObject.IsHidden)
                    {
                        if (doc.Objects.Show(id, quiet: true))
                            suspension.ChangedObjects.Add(id);
                    }
                    else if (captured.Mode == OutlinerIsolationMode.Lock
                             && rhinoObject.IsLocked
                             && doc.Objects.Unlock(id, quiet: true))
                    {
                        suspension.ChangedObjects.Add(id);
                    }
                }
            }
            catch
            {
                // Objects already lifted are re-hidden or re-locked before the exception
                // propagates.
                RestoreSaveSuspension(doc);
                throw;
            }
            finally
            {
                doc.UndoRecordingEnabled = undoRecordingWasEnabled;
                doc.Modified = wasModified;
            }
        }

        private void OnEndSaveDocument(object? sender, DocumentSaveEventArgs? e)
        {
            if (e is null || e.ExportSelected || e.Document is null)
                return;

            RestoreSaveSuspension(e.Document);
        }

        /// <summary>
        /// Merged files are ignored; only a document whose stored state is initialized is queued
        /// for restore.
        /// </summary>
        private void OnDocumentOpened(object? sender, DocumentOpenEventArgs? e)
        {
            if (e is null || e.Merge)
                return;

            lock (_sync)
            {
                if (_statesByDocument.TryGetValue(e.DocumentSerialNumber, out OutlinerWorkspaceState? state)
                    && state.Initialized)
                {
                    _pendingRestoreDocuments.Add(e.DocumentSerialNumber);
                }
            }
        }

        /// <summary>
        /// Works on a copy of the queue so the lock is not held while documents change. A missing
        /// or closing document is dropped, one running a command stays queued for a later tick, and
        /// otherwise the restore runs once and the entry is removed whether it succeeds or fails.
        /// </summary>
        private void OnRhinoIdle(object? sender, EventArgs? e)
        {
            uint[] pending;
            lock (_sync)
            {
                pending = _pendingRestoreDocuments.ToArray();
            }

            foreach (uint serialNumber in pending)
            {
                RhinoDoc? doc = RhinoDoc.FromRuntimeSerialNumber(serialNumber);
                if (doc is null || doc.IsClosing)
                {
                    RemovePendingRestore(serialNumber);
                    continue;
                }

                if (doc.IsCommandRunning)
                    continue;

                try
                {
                    RestoreWorkspace(doc);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Object Outliner could not restore the saved workspace: {0}", ex.Message);
                }
                finally
                {
                    RemovePendingRestore(serialNumber);
                }
            }
        }

        /// <summary>
        /// Undoes any archived isolation by showing or unlocking its suppressed objects, then
        /// replaces the selection with the stored one and redraws, keeping the modified flag as it
        /// was; undo recording is not switched off here.
        /// </summary>
        private void RestoreWorkspace(RhinoDoc doc)
        {
            OutlinerWorkspaceState? state = Get(doc.RuntimeSerialNumber);
            if (state is null || !state.Initialized)
                return;

            bool wasModified = doc.Modified;
            try
            {
                if (_legacyIsolation.TryGetValue(doc.RuntimeSerialNumber, out OutlinerIsolateSnapshot? legacyIsolation))
                {
                    foreach (Guid id in legacyIsolation.SuppressedObjectIds)
                    {
                        RhinoObject? rhinoObject = doc.Objects.FindId(id);
                        if (rhinoObject is null || rhinoObject.IsDeleted)
                            continue;

                        if (legacyIsolation.Mode == OutlinerIsolationMode.Visibility && rhinoObject.IsHidden)
                            doc.Objects.Show(id, quiet: true);
                        else if (legacyIsolation.Mode == OutlinerIsolationMode.Lock && rhinoObject.IsLocked)
                            doc.Objects.Unlock(id, quiet: true);
                    }

                    _legacyIsolation.Remove(doc.RuntimeSerialNumber);
                }

                RestoreSelection(doc, state.SelectedObjectIds);
                doc.Views.Redraw();
            }
            finally
            {
                doc.Modified = wasModified;
            }
        }

        /// <summary>
        /// Drops every entry kept for the closed document's serial number.
        /// </summary>
        private void OnDocumentClosed(object? sender, DocumentEventArgs? e)
        {
            if (e is null)
                return;

            lock (_sync)
            {
                uint serialNumber = e.DocumentSerialNumber;
                _statesByDocument.Remove(serialNumber);
                _isolateTrackers.Remove(serialNumber);
                _stagedIsolation.Remove(serialNumber);
                _saveSuspensions.Remove(serialNumber);
                _pendingRestoreDocuments.Remove(serialNumber);
                _legacyIsolation.Remove(serialNumber);
            }
        }

        /// <summary>
        /// Called only from UpdateIsolation under _sync; it returns the stored instance itself, so
        /// the caller edits it in place.
        /// </summary>
        private OutlinerWorkspaceState GetOrCreateState(uint serialNumber)
        {
            if (!_statesByDocument.TryGetValue(serialNumber, out OutlinerWorkspaceState? state))
            {
                state = new OutlinerWorkspaceState();
                _statesByDocument[serialNumber] = state;
            }

            return state;
        }

        private void RemovePendingRestore(uint serialNumber)
        {
            lock (_sync)
            {
                _pendingRestoreDocuments.Remove(serialNumber);
            }
        }

        /// <summary>
        /// Re-hides or re-locks only the recorded ids, with undo off and the modified flag kept,
        /// and removes the suspension even if an object call throws; does nothing when no
        /// suspension is registered.
        /// </summary>
        private void RestoreSaveSuspension(RhinoDoc doc)
        {
            uint serialNumber = doc.RuntimeSerialNumber;
            SaveSuspension suspension;
            lock (_sync)
            {
                if (!_saveSuspensions.TryGetValue(serialNumber, out suspension))
                    return;
            }

            bool wasModified = doc.Modified;
            bool undoRecordingWasEnabled = doc.UndoRecordingEnabled;
            try
            {
                doc.UndoRecordingEnabled = false;
                foreach (Guid id in suspension.ChangedObjects)
                {
                    if (suspension.Isolation!.Mode == OutlinerIsolationMode.Visibility)
                        doc.Objects.Hide(id, quiet: true);
                    else
                        doc.Objects.Lock(id, quiet: true);
                }
            }
            finally
            {
                _saveSuspensions.Remove(serialNumber);
                doc.UndoRecordingEnabled = undoRecordingWasEnabled;
                doc.Modified = wasModified;
            }
        }

        /// <summary>
        /// Acts only when the document has an active tracker that is not capturing, no save is
        /// suspended, and an object's attribute mode changed; the object is released from the
        /// tracker and the new snapshot stored, with selection left unchanged because no id list is
        /// passed.
        /// </summary>
        private void OnAttributesChanged(object? sender, RhinoModifyObjectAttributesEventArgs e)
        {
            RhinoDoc? doc = e.Document;
            if (doc is null
                || _saveSuspensions.ContainsKey(doc.RuntimeSerialNumber)
                || !_isolateTrackers.TryGetValue(doc.RuntimeSerialNumber, out OutlinerIsolateState? tracker)
                || tracker.IsCapturing
                || !tracker.IsActive
                || e.RhinoObject is null
                || e.OldAttributes is null
                || e.NewAttributes is null
                || e.OldAttributes.Mode == e.NewAttributes.Mode)
            {
                return;
            }

            tracker.ReleaseManuallyChangedObject(e.RhinoObject.Id);
            UpdateIsolation(doc, tracker.CreateSnapshot());
        }

        /// <summary>
        /// Clears the selection first, then selects only stored ids that still resolve to
        /// undeleted, selectable objects; a null list just clears the selection.
        /// </summary>
        private static void RestoreSelection(RhinoDoc doc, IEnumerable<Guid>? objectIds)
        {
            if (doc is null)
                return;

            doc.Objects.UnselectAll();
            foreach (Guid id in objectIds ?? Enumerable.Empty<Guid>())
            {
                RhinoObject? rhinoObject = doc.Objects.FindId(id);
                if (rhinoObject is not null && !rhinoObject.IsDeleted && rhinoObject.IsSelectable())
                    doc.Objects.Select(id);
            }
        }

        /// <summary>
        /// Selected object ids without lights and grips, collected into a list so later selection
        /// changes do not alter it; empty when the document is null.
        /// </summary>
        private static IEnumerable<Guid> ReadSelectedObjectIds(RhinoDoc? doc)
        {
            return doc?.Objects.GetSelectedObjects(false, false)
                     .Where(item => item is not null)
                     .Select(item => item.Id)
                     .ToList() ?? Enumerable.Empty<Guid>();
        }

        /// <summary>
        /// Builds a new request from the same kind, node ids and object ids; null stays null.
        /// </summary>
        private static OutlinerIsolateRequest? CloneRequest(OutlinerIsolateRequest? request)
        {
            return request is null
                ? null
                : new OutlinerIsolateRequest(request.Kind, request.NodeIds, request.ObjectIds);
        }

        /// <summary>
        /// Compares the command's English name ignoring case, so the check does not depend on the
        /// interface language.
        /// </summary>
        private static bool IsCommand(CommandEventArgs? e, string englishName)
        {
            return e is not null
                && string.Equals(e.CommandEnglishName, englishName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Isolate maps to Visibility and IsolateLock to Lock; names must match whole, so
        /// IsolateLock never counts as Isolate.
        /// </summary>
        private static bool TryGetStartIsolationMode(CommandEventArgs? e, out OutlinerIsolationMode mode)
        {
            if (IsCommand(e, "Isolate"))
            {
                mode = OutlinerIsolationMode.Visibility;
                return true;
            }

            if (IsCommand(e, "IsolateLock"))
            {
                mode = OutlinerIsolationMode.Lock;
                return true;
            }

            mode = OutlinerIsolationMode.None;
            return false;
        }

        /// <summary>
        /// Unisolate and UnisolateLock map to the same modes as the commands that start them.
        /// </summary>
        private static bool TryGetEndIsolationMode(CommandEventArgs? e, out OutlinerIsolationMode mode)
        {
            if (IsCommand(e, "Unisolate"))
            {
                mode = OutlinerIsolationMode.Visibility;
                return true;
            }

            if (IsCommand(e, "UnisolateLock"))
            {
                mode = OutlinerIsolationMode.Lock;
                return true;
            }

            mode = OutlinerIsolationMode.None;
            return false;
        }
    }
}
