using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Command = Rhino.Commands.Command;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Input.Custom;

namespace ObjectManager.Outliner;

internal sealed partial class ObjectNamingCoordinator : IDisposable
{
    /// <summary>
    /// Matched case-insensitively against the command's English name. A hit both admits the command
    /// and supplies the canonically cased name the session stores, so "box" starts a session named
    /// "Box". A command absent from this map and from the two sets below opens no session at all.
    /// </summary>
    private static readonly IDictionary<string, string> SemanticCommands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Arc"] = "Arc",
        ["BooleanDifference"] = "BooleanDifference",
        ["BooleanIntersection"] = "BooleanIntersection",
        ["BooleanUnion"] = "BooleanUnion",
        ["Box"] = "Box",
        ["Circle"] = "Circle",
        ["Cone"] = "Cone",
        ["Contour"] = "Contour",
        ["Cylinder"] = "Cylinder",
        ["EdgeSrf"] = "EdgeSrf",
        ["Ellipse"] = "Ellipse",
        ["Extrude"] = "Extrude",
        ["ExtrudeCrv"] = "ExtrudeCrv",
        ["ExtrudeCrvAlongCrv"] = "ExtrudeCrvAlongCrv",
        ["ExtrudeSrf"] = "ExtrudeSrf",
        ["Line"] = "Line",
        ["Loft"] = "Loft",
        ["NetworkSrf"] = "NetworkSrf",
        ["OffsetSrf"] = "OffsetSrf",
        ["Patch"] = "Patch",
        ["Pipe"] = "Pipe",
        ["PlanarSrf"] = "PlanarSrf",
        ["Polyline"] = "Polyline",
        ["QuadRemesh"] = "QuadRemesh",
        ["RailRevolve"] = "RailRevolve",
        ["Rectangle"] = "Rectangle",
        ["Revolve"] = "Revolve",
        ["Section"] = "Section",
        ["Shell"] = "Shell",
        ["Sphere"] = "Sphere",
        ["SubDLoft"] = "SubDLoft",
        ["Sweep1"] = "Sweep1",
        ["Sweep2"] = "Sweep2",
        ["Torus"] = "Torus",
    };

    /// <summary>
    /// Sessions for these commands are copy sessions. Their sources come from the preselection,
    /// except Paste, which uses the clipboard snapshot or no sources.
    /// </summary>
    private static readonly ISet<string> CopyCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Copy", "Duplicate", "Paste" };
    /// <summary>
    /// A successful command in this set leaves its captured sources in _clipboardSnapshot for the
    /// next Paste; the objects it adds are recorded but never named.
    /// </summary>
    private static readonly ISet<string> ClipboardCaptureCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "CopyToClipboard" };
    /// <summary>
    /// At most one command session per document. A new command replaces a session only after its
    /// command has ended, so a nested command inside an active one is ignored.
    /// </summary>
    private readonly IDictionary<uint, NamingCommandSession> _sessions = new Dictionary<uint, NamingCommandSession>();
    /// <summary>
    /// At most one transform-copy operation per document, created when BeforeTransformObjects
    /// reports that objects will be copied.
    /// </summary>
    private readonly IDictionary<uint, CopyOperationSession> _transformCopies = new Dictionary<uint, CopyOperationSession>();
    /// <summary>
    /// Contexts whose failure has already been printed; each context string is written to the
    /// command line once for the lifetime of this coordinator.
    /// </summary>
    private readonly ISet<string> _reportedErrors = new HashSet<string>(StringComparer.Ordinal);
    private readonly DocumentLoadMonitor _documentLoadMonitor;
    private readonly OutlinerRelationshipHub _relationshipHub;
    /// <summary>
    /// Polls the active GetObject of input-tracking sessions, because picks made at a prompt raise
    /// no event of their own here; UpdateInputTimer starts and stops it.
    /// </summary>
    private readonly UITimer _inputTimer;
    /// <summary>
    /// Not keyed by document, so a Paste in any document can reuse it; it keeps the serial number
    /// of the document it was captured in.
    /// </summary>
    private CopyOperationSession _clipboardSnapshot;
    /// <summary>
    /// True while this class renames objects or edits groups. The add and group handlers return
    /// early while it is set, which keeps their own edits from being queued as new copies or
    /// outputs.
    /// </summary>
    private bool _mutating;
    private bool _disposed;

    /// <summary>
    /// Both arguments may be null: without a load monitor every document counts as ready, and
    /// without a hub outliner picks, group expansion state and copied-group reports are skipped.
    /// The Rhino events are static, so Dispose must run to detach this instance.
    /// </summary>
    public ObjectNamingCoordinator(DocumentLoadMonitor documentLoadMonitor, OutlinerRelationshipHub relationshipHub = null)
    {
        _documentLoadMonitor = documentLoadMonitor;
        _relationshipHub = relationshipHub;
        // The interval is in seconds, so the timer fires every 50 ms; it is not started here.
        _inputTimer = new UITimer { Interval = 0.05 };
        _inputTimer.Elapsed += OnInputTimerElapsed;
        Command.BeginCommand += OnBeginCommand;
        Command.EndCommand += OnEndCommand;
        Command.UndoRedo += OnUndoRedo;
        RhinoDoc.AddRhinoObject += OnRhinoObjectAdded;
        RhinoDoc.SelectObjects += OnObjectsSelected;
        RhinoDoc.GroupTableEvent += OnGroupTableChanged;
        RhinoDoc.BeforeTransformObjects += OnBeforeTransformObjects;
        RhinoDoc.AfterTransformObjects += OnAfterTransformObjects;
        if (_relationshipHub != null)
        {
            _relationshipHub.CommandInputObserved += OnOutlinerCommandInputObserved;
        }

        if (_documentLoadMonitor != null)
        {
            _documentLoadMonitor.DocumentOpening += OnDocumentOpening;
        }
    }

    public void Dispose()
    {
        // Repeated calls return here, so each handler is detached once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _inputTimer.Stop();
        _inputTimer.Elapsed -= OnInputTimerElapsed;
        _inputTimer.Dispose();
        Command.BeginCommand -= OnBeginCommand;
        Command.EndCommand -= OnEndCommand;
        Command.UndoRedo -= OnUndoRedo;
        RhinoDoc.AddRhinoObject -= OnRhinoObjectAdded;
        RhinoDoc.SelectObjects -= OnObjectsSelected;
        RhinoDoc.GroupTableEvent -= OnGroupTableChanged;
        RhinoDoc.BeforeTransformObjects -= OnBeforeTransformObjects;
        RhinoDoc.AfterTransformObjects -= OnAfterTransformObjects;
        if (_relationshipHub != null)
        {
            _relationshipHub.CommandInputObserved -= OnOutlinerCommandInputObserved;
        }

        if (_documentLoadMonitor != null)
        {
            _documentLoadMonitor.DocumentOpening -= OnDocumentOpening;
        }

        // Dropping the sessions also stops pending AsyncInvoke callbacks from finding work, and
        // those callbacks check _disposed first.
        _sessions.Clear();
        _transformCopies.Clear();
        _clipboardSnapshot = null;
    }

    /// <summary>
    /// Opens the session for a document when a tracked command starts, snapshotting the current
    /// selection before the command's own prompts change it.
    /// </summary>
    private void OnBeginCommand(object sender, CommandEventArgs e)
    {
        if (_disposed || !IsDocumentReady(e.DocumentRuntimeSerialNumber))
        {
            return;
        }

        // A session can outlive its command when a successful copy still has pending work. A new
        // command discards that session together with its pending work.
        if (_sessions.TryGetValue(e.DocumentRuntimeSerialNumber, out NamingCommandSession replacedSession))
        {
            if (!replacedSession.CommandEnded)
            {
                // Re-entrant command: do not restart the outer operation number or copy/input session.
                return;
            }

            _sessions.Remove(e.DocumentRuntimeSerialNumber);
        }

        bool isCopy = CopyCommands.Contains(e.CommandEnglishName);
        bool capturesClipboard = ClipboardCaptureCommands.Contains(e.CommandEnglishName);
        // Stays empty for copy and clipboard commands, which are not looked up in the semantic
        // map.
        string commandName = string.Empty;
        if (!isCopy
            && !capturesClipboard
            && !SemanticCommands.TryGetValue(e.CommandEnglishName, out commandName))
        {
            return;
        }

        // Falls back to resolving the document from its serial number when the event arguments
        // carry none.
        RhinoDoc document = e.Document ?? RhinoDoc.FromRuntimeSerialNumber(e.DocumentRuntimeSerialNumber);
        if (document == null)
        {
            return;
        }

        // Copy and clipboard sessions keep the raw English name and semantic sessions keep the map
        // value; OnEndCommand compares this stored name case-insensitively to pair the end event
        // with the session.
        string sessionCommandName = isCopy || capturesClipboard ? e.CommandEnglishName : commandName;
        bool tracksInputs = DerivedNamingPolicy.TracksInputs(sessionCommandName);
        // Null entries are skipped, and the ids are kept in selection order because later steps
        // use them as the first operand stage.
        List<Guid> preselectedObjectIds = document.Objects
            .GetSelectedObjects(false, false)
            .Where(item => item != null)
            .Select(item => item.Id)
            .ToList();
        var session = new NamingCommandSession(e.DocumentRuntimeSerialNumber, sessionCommandName, isCopy, capturesClipboard, tracksInputs, preselectedObjectIds);
        if (tracksInputs)
        {
            // Snapshots names and roots of the preselected objects now, before any output naming
            // can change them; no input stage is created yet.
            CaptureInputObjects(session, document, preselectedObjectIds);
        }

        if (capturesClipboard)
        {
            // The clipboard capture takes exactly the preselected objects as its sources.
            session.CopyOperation = CreateCopyOperation(document, sessionCommandName, preselectedObjectIds);
        }
        else if (isCopy)
        {
            // Paste reuses a deep clone of the clipboard snapshot that only pairs pasted objects
            // with sources of the same stored name. Without a snapshot, Paste gets an operation
            // with no sources, so each pasted object is named from its own attributes.
            bool isPaste = string.Equals(sessionCommandName, "Paste", StringComparison.OrdinalIgnoreCase);
            session.CopyOperation = isPaste && _clipboardSnapshot != null
                ? CloneCopyOperation(_clipboardSnapshot, document.RuntimeSerialNumber, sessionCommandName, requiresStoredNameMatch: true)
                : CreateCopyOperation(
                    document,
                    sessionCommandName,
                    isPaste ? Enumerable.Empty<Guid>() : preselectedObjectIds);
        }

        _sessions[e.DocumentRuntimeSerialNumber] = session;
        // Starts the poll timer if this session tracks inputs.
        UpdateInputTimer();
    }

    /// <summary>
    /// Closes the session that OnBeginCommand opened; an end event whose name differs, such as a
    /// nested command's, leaves it untouched.
    /// </summary>
    private void OnEndCommand(object sender, CommandEventArgs e)
    {
        if (!_sessions.TryGetValue(e.DocumentRuntimeSerialNumber, out var session)
            || !string.Equals(session.CommandName, e.CommandEnglishName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Marks the session as replaceable by the next command and removable at the end of its
        // undo record.
        session.CommandEnded = true;
        bool succeeded = e.CommandResult == Result.Success;
        // On success the copy is flagged complete and everything queued so far is flushed. It is
        // bound to the document's current undo record, or to 0 when there is no document, in which
        // case EnsureActiveCopyUndo declines.
        if (succeeded && session.IsCopy && session.CopyOperation != null)
        {
            session.CopyOperation.CompletionObserved = true;
            ApplyPendingCopyChanges(
                session.CopyOperation,
                e.Document,
                e.Document?.CurrentUndoRecordSerialNumber ?? 0);
        }

        if (succeeded && session.CapturesClipboard && session.CopyOperation != null)
        {
            // Cloned so the stored snapshot keeps the captured sources unchanged; the clone also
            // carries the source document serial number into later pastes.
            _clipboardSnapshot = CloneCopyOperation(
                session.CopyOperation,
                session.DocumentSerialNumber,
                session.CommandName);
        }

        // Only a successful copy that still has queued objects or groups stays open. It waits for
        // OnUndoRedo or the next command to remove it.
        if (!succeeded || !session.IsCopy || !HasPendingCopyWork(session.CopyOperation))
        {
            _sessions.Remove(e.DocumentRuntimeSerialNumber);
        }

        UpdateInputTimer();
    }

    /// <summary>
    /// Flushes copy work while the command's undo record is still being recorded and drops finished
    /// copy state once that record closes. All other undo or redo events are ignored.
    /// </summary>
    private void OnUndoRedo(object sender, UndoRedoEventArgs e)
    {
        if (_disposed || !(e.IsBeforeEndRecording || e.IsEndRecording))
        {
            return;
        }

        bool removedSessions = false;

        // Iterates over a copy of the entries because sessions are removed inside the loop.
        foreach (KeyValuePair<uint, NamingCommandSession> entry in _sessions.ToList())
        {
            NamingCommandSession session = entry.Value;
            if (!session.IsCopy || session.CopyOperation == null)
            {
                continue;
            }

            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(entry.Key);
            if (e.IsBeforeEndRecording && doc != null)
            {
                // Passing the record's serial number lets EnsureActiveCopyUndo accept the flush
                // even when the document reports no current record.
                ApplyPendingCopyChanges(session.CopyOperation, doc, e.UndoSerialNumber);
            }

            if (e.IsEndRecording && session.CommandEnded)
            {
                // An operation that never bound a record (0) or bound this one is finished. One
                // bound to another record survives until that record ends.
                if (session.CopyOperation.UndoRecordSerialNumber == 0
                    || session.CopyOperation.UndoRecordSerialNumber == e.UndoSerialNumber)
                {
                    _sessions.Remove(entry.Key);
                    removedSessions = true;
                }
            }
        }

        // Transform copies follow the same flush-then-remove rule, with CompletionObserved from
        // the after-transform event taking the place of CommandEnded.
        foreach (KeyValuePair<uint, CopyOperationSession> entry in _transformCopies.ToList())
        {
            CopyOperationSession session = entry.Value;
            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(entry.Key);
            if (e.IsBeforeEndRecording && doc != null)
            {
                ApplyPendingCopyChanges(session, doc, e.UndoSerialNumber);
            }

            if (e.IsEndRecording && session.CompletionObserved)
            {
                if (session.UndoRecordSerialNumber == 0
                    || session.UndoRecordSerialNumber == e.UndoSerialNumber)
                {
                    _transformCopies.Remove(entry.Key);
                }
            }
        }

        // The timer only needs rechecking when a command session disappeared.
        if (removedSessions)
        {
            UpdateInputTimer();
        }
    }

    /// <summary>
    /// Routes each new object: without a session, to a pending transform copy; with one, into the
    /// session's outputs and then into copy queuing or semantic naming.
    /// </summary>
    private void OnRhinoObjectAdded(object sender, RhinoObjectEventArgs e)
    {
        // Objects created by this class's own edits arrive while _mutating is set and are skipped.
        if (_disposed || _mutating)
        {
            return;
        }

        RhinoDoc doc = sender as RhinoDoc ?? e.TheObject?.Document;
        if (doc == null
            || !IsDocumentReady(doc.RuntimeSerialNumber)
            || e.TheObject == null
            || e.TheObject.IsDeleted
            || e.TheObject.IsReference)
        {
            return;
        }

        if (!_sessions.TryGetValue(doc.RuntimeSerialNumber, out var session))
        {
            // BeforeTransformObjects exposes the Copy flag before Rhino constructs
            // the transformed duplicate. The add event carries the new object, so
            // this keeps copy and transform-copy naming deterministic even when a
            // command ends before the asynchronous selection event is delivered.
            NameTransformCopyIfNeeded(doc, e.TheObject);
            return;
        }

        // Polls the prompt on every add as well as on the timer, so inputs picked just before the
        // output appeared are captured before naming.
        TryCaptureActiveGetObject(session, doc);

        // Every session kind records outputs. A non-empty output list also stops
        // TryCaptureInteractiveCopySources from extending the copy sources.
        if (!session.OutputIds.Contains(e.ObjectId))
        {
            session.OutputIds.Add(e.ObjectId);
        }

        // Clipboard captures only record; their objects are not renamed.
        if (session.CapturesClipboard)
        {
            return;
        }

        // Each copy is queued once, together with its group indices, and is named as soon as its
        // batch position allows.
        if (session.IsCopy)
        {
            QueueCopiedObject(session.CopyOperation, e.ObjectId);
            QueueCopiedGroupCandidates(session.CopyOperation, e.TheObject);
            ApplyPendingCopyChanges(session.CopyOperation, doc, doc.CurrentUndoRecordSerialNumber);
            return;
        }

        // Semantic naming waits for an undo record. Outputs added before one exists stay in
        // OutputIds and are named on the next add, because NameSemanticOutputs walks the whole
        // list.
        if (doc.CurrentUndoRecordSerialNumber == 0)
        {
            return;
        }

        // Renaming outputs can raise further document events, which the flag makes this handler
        // ignore.
        _mutating = true;
        try
        {
            NameSemanticOutputs(session, doc);
        }
        catch (Exception ex)
        {
            ReportErrorOnce("apply", ex);
        }
        finally
        {
            _mutating = false;
        }
    }

    /// <summary>
    /// Uses selection events during a command to extend copy sources or to add picked objects to
    /// the stage of the active getter.
    /// </summary>
    private void OnObjectsSelected(object sender, RhinoObjectSelectionEventArgs e)
    {
        if (_disposed || e.Document == null || !IsDocumentReady(e.Document.RuntimeSerialNumber)
            || !_sessions.TryGetValue(e.Document.RuntimeSerialNumber, out var session))
        {
            return;
        }

        // Copy and clipboard sessions use the selection only to grow their source set, and never
        // treat it as operand input.
        if (session.IsCopy || session.CapturesClipboard)
        {
            TryCaptureInteractiveCopySources(session, e);
            return;
        }

        if (!session.TracksInputs)
        {
            return;
        }

        TryCaptureActiveGetObject(session, e.Document);
        try
        {
            // Without an active getter a selection is not an operand pick, so it is ignored.
            GetObject getObject = GetObject.ActiveGetObject(e.Document);
            if (getObject == null)
            {
                return;
            }

            List<Guid> selectedObjectIds = (e.RhinoObjects ?? Array.Empty<RhinoObject>())
                .Where(item => item != null)
                .Select(item => item.Id)
                .ToList();
            // The getter's serial number selects the stage, so objects picked at the same prompt
            // land in the same ordered operand group.
            AddInputObjects(session, e.Document, getObject.SerialNumber, selectedObjectIds);
        }
        catch (Exception ex)
        {
            ReportErrorOnce("selection-input", ex);
        }
    }

    /// <summary>
    /// Adds an object picked in the outliner panel during a tracked command to the stage of the
    /// getter that requested it.
    /// </summary>
    private void OnOutlinerCommandInputObserved(object sender, OutlinerCommandInputObservedEventArgs e)
    {
        if (_disposed
            || e == null
            || !_sessions.TryGetValue(e.DocumentSerialNumber, out NamingCommandSession session)
            || !session.TracksInputs)
        {
            return;
        }

        RhinoDoc document = RhinoDoc.FromRuntimeSerialNumber(e.DocumentSerialNumber);
        RhinoObject selected = document?.Objects.FindId(e.ObjectId);
        if (selected == null || selected.IsDeleted || selected.IsReference)
        {
            return;
        }

        // A filter of AnyObject or None accepts every type. Any other filter must share a bit with
        // the object's type, so a curve-only prompt ignores a surface picked in the panel.
        if (e.GeometryFilter != ObjectType.AnyObject
            && e.GeometryFilter != ObjectType.None
            && (selected.ObjectType & e.GeometryFilter) == ObjectType.None)
        {
            return;
        }

        AddInputObjects(session, document, e.GetterSerialNumber, new[] { e.ObjectId });
    }

    /// <summary>
    /// Queues added or modified groups for copy matching, giving the document's command copy
    /// session precedence over its transform copy.
    /// </summary>
    private void OnGroupTableChanged(object sender, GroupTableEventArgs e)
    {
        if (_disposed
            || _mutating
            || e.Document == null
            || !IsDocumentReady(e.Document.RuntimeSerialNumber)
            || (e.EventType != GroupTableEventType.Modified && e.EventType != GroupTableEventType.Added))
        {
            return;
        }

        try
        {
            if (_sessions.TryGetValue(e.Document.RuntimeSerialNumber, out var session)
                && session.IsCopy
                && session.CopyOperation != null)
            {
                // The early return keeps one group change from being queued in both kinds of copy
                // operation.
                session.CopyOperation.PendingGroupIndices.Add(e.GroupIndex);
                ApplyPendingCopyChanges(session.CopyOperation, e.Document, e.Document.CurrentUndoRecordSerialNumber);
                return;
            }

            if (_transformCopies.TryGetValue(e.Document.RuntimeSerialNumber, out CopyOperationSession transformSession))
            {
                transformSession.PendingGroupIndices.Add(e.GroupIndex);
                ApplyPendingCopyChanges(transformSession, e.Document, e.Document.CurrentUndoRecordSerialNumber);
            }
        }
        catch (Exception ex)
        {
            ReportErrorOnce("group-copy", ex);
        }
    }

    /// <summary>
    /// Starts a transform-copy operation before Rhino creates the duplicates, snapshotting the
    /// sources and their groups while they still exist.
    /// </summary>
    private void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
    {
        var sources = (e.Objects ?? Array.Empty<RhinoObject>())
            .Where(source => source != null)
            .ToList();
        // The document comes from the sender or from the first source object that has one.
        RhinoDoc document = sender as RhinoDoc
            ?? sources.Select(source => source.Document).FirstOrDefault(candidate => candidate != null);
        if (_disposed
            || document == null
            || !IsDocumentReady(document.RuntimeSerialNumber))
        {
            return;
        }

        if (!e.ObjectsWillBeCopied)
        {
            // A plain transform clears any leftover transform copy for the document, so its later
            // adds are not treated as copies.
            _transformCopies.Remove(document.RuntimeSerialNumber);
            return;
        }

        try
        {
            var sourceIds = sources
                .Where(source => !source.IsDeleted && !source.IsReference)
                .Select(source => source.Id)
                .ToList();
            CopyOperationSession copyOperation = CreateCopyOperation(
                document,
                "Copy",
                sourceIds,
                e.TransformEventId.ToString());
            // Binds the undo record now if one is active; otherwise the first successful flush
            // binds it.
            if (document.CurrentUndoRecordSerialNumber != 0)
            {
                copyOperation.UndoRecordSerialNumber = document.CurrentUndoRecordSerialNumber;
            }

            // Only stored when at least one live, non-reference source remains; otherwise added
            // objects fall through untouched.
            if (copyOperation.Sources.Count > 0)
            {
                _transformCopies[document.RuntimeSerialNumber] = copyOperation;
            }
        }
        catch (Exception ex)
        {
            ReportErrorOnce("transform-copy-start", ex);
        }
    }

    /// <summary>
    /// Completes the transform copy whose event id matches, then schedules further flushes for
    /// group changes that arrive after this event.
    /// </summary>
    private void OnAfterTransformObjects(object sender, RhinoAfterTransformObjectsEventArgs e)
    {
        string transformEventId = e.TransformEventId.ToString();
        var document = sender as RhinoDoc;
        CopyOperationSession copyOperation = null;
        if (document != null)
        {
            _transformCopies.TryGetValue(document.RuntimeSerialNumber, out copyOperation);
        }

        // If the sender is not a document, or its entry belongs to another transform, every
        // document's operation is searched by event id.
        if (copyOperation == null
            || !string.Equals(copyOperation.TransformEventId, transformEventId, StringComparison.Ordinal))
        {
            copyOperation = _transformCopies.Values.FirstOrDefault(candidate =>
                string.Equals(candidate.TransformEventId, transformEventId, StringComparison.Ordinal));
            document = copyOperation == null ? null : RhinoDoc.FromRuntimeSerialNumber(copyOperation.DocumentSerialNumber);
        }

        if (document == null || copyOperation == null || !IsDocumentReady(document.RuntimeSerialNumber))
        {
            return;
        }

        copyOperation.CompletionObserved = true;
        ApplyPendingCopyChanges(copyOperation, document, document.CurrentUndoRecordSerialNumber);
        // Two remaining turns give three deferred flushes in total, on successive AsyncInvoke
        // callbacks.
        ScheduleTransformCopyCompletion(document.RuntimeSerialNumber, copyOperation.TransformEventId, 2);
    }

    /// <summary>
    /// Each turn flushes pending work on the UI loop and reschedules itself with one fewer turn.
    /// The last turn, with zero remaining, drops the operation only when nothing is queued;
    /// otherwise it waits for the end of the undo record.
    /// </summary>
    private void ScheduleTransformCopyCompletion(uint documentSerialNumber, string transformEventId, int remainingTurns)
    {
        Application.Instance.AsyncInvoke(() =>
        {
            // A different event id means a newer transform replaced the operation, so this chain
            // stops without touching it.
            if (_disposed
                || !_transformCopies.TryGetValue(documentSerialNumber, out CopyOperationSession operation)
                || !string.Equals(operation.TransformEventId, transformEventId, StringComparison.Ordinal))
            {
                return;
            }

            RhinoDoc document = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber);
            if (document != null)
            {
                try
                {
                    ApplyPendingCopyChanges(operation, document, document.CurrentUndoRecordSerialNumber);
                }
                catch (Exception ex)
                {
                    ReportErrorOnce("transform-group-copy", ex);
                }
            }

            if (remainingTurns > 0)
            {
                ScheduleTransformCopyCompletion(documentSerialNumber, transformEventId, remainingTurns - 1);
            }
            else if (!HasPendingCopyWork(operation))
            {
                _transformCopies.Remove(documentSerialNumber);
            }
        });
    }

    /// <summary>
    /// Queues and names an object added by a transform with the copy flag, when the document has
    /// such an operation.
    /// </summary>
    private void NameTransformCopyIfNeeded(RhinoDoc doc, RhinoObject copiedObject)
    {
        if (_mutating || !_transformCopies.TryGetValue(doc.RuntimeSerialNumber, out CopyOperationSession operation))
        {
            return;
        }

        try
        {
            QueueCopiedObject(operation, copiedObject.Id);
            QueueCopiedGroupCandidates(operation, copiedObject);
            ApplyPendingCopyChanges(operation, doc, doc.CurrentUndoRecordSerialNumber);
        }
        catch (Exception ex)
        {
            ReportErrorOnce("transform-copy", ex);
        }
    }

    /// <summary>
    /// Walks a snapshot of the tracking sessions so captures that add stages cannot disturb the
    /// enumeration.
    /// </summary>
    private void OnInputTimerElapsed(object sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        foreach (var session in _sessions.Values.Where(candidate => candidate.TracksInputs).ToList())
        {
            RhinoDoc document = RhinoDoc.FromRuntimeSerialNumber(session.DocumentSerialNumber);
            if (document != null && IsDocumentReady(session.DocumentSerialNumber))
            {
                TryCaptureActiveGetObject(session, document);
            }
        }
    }

    /// <summary>
    /// Discards both kinds of session for the serial number being opened; the clipboard snapshot is
    /// left as it is.
    /// </summary>
    private void OnDocumentOpening(object sender, DocumentLoadStateEventArgs e)
    {
        _sessions.Remove(e.DocumentSerialNumber);
        _transformCopies.Remove(e.DocumentSerialNumber);
        UpdateInputTimer();
    }

    private bool IsDocumentReady(uint documentSerialNumber)
    {
        // A missing monitor treats every document as ready.
        return _documentLoadMonitor == null || _documentLoadMonitor.IsReady(documentSerialNumber);
    }

    /// <summary>
    /// Swallows capture failures, so a broken prompt query cannot abort the event that triggered
    /// it.
    /// </summary>
    private void TryCaptureActiveGetObject(NamingCommandSession session, RhinoDoc doc)
    {
        try
        {
            CaptureActiveGetObject(session, doc);
        }
        catch (Exception ex)
        {
            ReportErrorOnce("input", ex);
        }
    }

    /// <summary>
    /// Reads the currently active GetObject into an ordered input stage keyed by that getter's
    /// serial number.
    /// </summary>
    private void CaptureActiveGetObject(NamingCommandSession session, RhinoDoc doc)
    {
        if (!session.TracksInputs)
        {
            return;
        }

        GetObject getObject = GetObject.ActiveGetObject(doc);
        if (getObject == null)
        {
            return;
        }

        // For Sweep1 only: when the first getter seen says nothing was preselected but a selection
        // existed at command start, that selection becomes stage 0 ahead of the getter's stage.
        // TryNameInputs then treats it as the rails.
        if (session.InputStages.FirstOrDefault(candidate => candidate.SerialNumber == getObject.SerialNumber) == null
            && session.InputStages.Count == 0
            && session.PreselectedObjectIds.Count > 0
            && !getObject.ObjectsWerePreselected
            && string.Equals(session.CommandName, "Sweep1", StringComparison.OrdinalIgnoreCase))
        {
            AddInputObjects(session, doc, 0, session.PreselectedObjectIds);
        }

        // The stage is registered even when empty, so stage order follows the order in which
        // getters were first seen, not the order in which objects arrived.
        session.GetOrCreateStage(getObject.SerialNumber);
        // A getter that consumed the preselection, and is the only stage so far, receives those
        // ids.
        if (getObject.ObjectsWerePreselected && session.InputStages.Count == 1)
        {
            AddInputObjects(session, doc, getObject.SerialNumber, session.PreselectedObjectIds);
        }

        // Polling repeats, so the same retrieved ids may arrive many times; InputStage.Add keeps
        // each id once.
        var retrievedObjectIds = new List<Guid>();
        for (int i = 0; i < getObject.ObjectCount; i++)
        {
            ObjRef objRef = getObject.Object(i);
            if (objRef != null)
            {
                retrievedObjectIds.Add(objRef.ObjectId);
            }
        }

        AddInputObjects(session, doc, getObject.SerialNumber, retrievedObjectIds);
    }

    /// <summary>
    /// Adds non-empty, distinct ids to the given stage, creating it if needed, and snapshots each
    /// object. Serial 0 is used for preselection and history parents.
    /// </summary>
    private static void AddInputObjects(
        NamingCommandSession session,
        RhinoDoc doc,
        uint stageSerialNumber,
        IEnumerable<Guid> objectIds)
    {
        if (session == null || doc == null)
        {
            return;
        }

        var ids = (objectIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return;
        }

        session.GetOrCreateStage(stageSerialNumber).Add(ids);
        CaptureInputObjects(session, doc, ids);
    }

    /// <summary>
    /// The first snapshot of an id wins, so names and roots are recorded before this session
    /// renames anything. Missing, deleted and reference objects are skipped.
    /// </summary>
    private static void CaptureInputObjects(NamingCommandSession session, RhinoDoc doc, IEnumerable<Guid> objectIds)
    {
        if (session == null || doc == null)
        {
            return;
        }

        foreach (Guid id in objectIds ?? Enumerable.Empty<Guid>())
        {
            if (id == Guid.Empty || session.InputObjects.ContainsKey(id))
            {
                continue;
            }

            RhinoObject obj = doc.Objects.FindId(id);
            if (obj == null || obj.IsDeleted || obj.IsReference)
            {
                continue;
            }

            // A failed lookup leaves the root null, which is stored as an empty string.
            ObjectNamingService.TryGetInheritableRoot(obj, out string rootName);
            session.InputObjects[id] = new InputObjectSnapshot
            {
                Id = id,
                ObjectType = obj.ObjectType,
                RootName = rootName ?? string.Empty,
                DisplayName = obj.Attributes.Name ?? string.Empty,
            };
        }
    }

    /// <summary>
    /// Builds a copy operation from distinct non-empty source ids: the object snapshots first, then
    /// every group touching those sources.
    /// </summary>
    private CopyOperationSession CreateCopyOperation(
        RhinoDoc doc,
        string commandName,
        IEnumerable<Guid> sourceIds,
        string transformEventId = null)
    {
        var operation = new CopyOperationSession(doc.RuntimeSerialNumber, commandName, transformEventId);
        var uniqueSourceIds = (sourceIds ?? Enumerable.Empty<Guid>())
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        CaptureCopySources(operation.Sources, doc, uniqueSourceIds);
        CaptureCopySourceGroups(operation.SourceGroups, doc, uniqueSourceIds);
        return operation;
    }

    /// <summary>
    /// Deep-copies sources and source groups but not batches, queues or reserved names, so the
    /// clone starts matching from scratch. The original source document serial number is carried
    /// over so group reports point back to where the objects were copied from.
    /// </summary>
    private static CopyOperationSession CloneCopyOperation(
        CopyOperationSession source,
        uint documentSerialNumber,
        string commandName,
        bool requiresStoredNameMatch = false)
    {
        var operation = new CopyOperationSession(documentSerialNumber, commandName, source.TransformEventId)
        {
            SourceDocumentSerialNumber = source.SourceDocumentSerialNumber,
            RequiresStoredNameMatch = requiresStoredNameMatch,
        };

        foreach (CopyObjectSource item in source.Sources.OrderBy(item => item.Ordinal))
        {
            operation.Sources.Add(new CopyObjectSource
            {
                Ordinal = item.Ordinal,
                Id = item.Id,
                BaseName = item.BaseName,
                StoredName = item.StoredName,
                ObjectType = item.ObjectType,
                UseGenericName = item.UseGenericName,
                LineageRoot = item.LineageRoot,
            });
        }

        foreach (CopyGroupSource group in source.SourceGroups.OrderBy(item => item.Index))
        {
            operation.SourceGroups.Add(new CopyGroupSource
            {
                Index = group.Index,
                Id = group.Id,
                DisplayName = group.DisplayName,
                HasUserName = group.HasUserName,
                MemberIds = group.MemberIds.ToList(),
                CopiedMemberIds = group.CopiedMemberIds.ToList(),
                PreserveOnCopy = group.PreserveOnCopy,
                ExpansionByLayerPath = new Dictionary<string, bool>(group.ExpansionByLayerPath, StringComparer.OrdinalIgnoreCase),
            });
        }

        return operation;
    }

    /// <summary>
    /// Grows the copy source set from selections made at the command's own prompt, until the first
    /// copy is added. Paste is excluded because its sources come from the clipboard.
    /// </summary>
    private void TryCaptureInteractiveCopySources(NamingCommandSession session, RhinoObjectSelectionEventArgs e)
    {
        if (session.CopyOperation == null
            || session.OutputIds.Count > 0
            || string.Equals(session.CommandName, "Paste", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var selectedIds = (e.RhinoObjects ?? Array.Empty<RhinoObject>())
            .Where(item => item != null && !item.IsDeleted && !item.IsReference)
            .Select(item => item.Id)
            .Distinct()
            .ToList();
        if (selectedIds.Count == 0)
        {
            return;
        }

        // Existing sources come first, so their ordinals survive the rebuild. Sources [A] plus
        // selection [B, A] become [A, B].
        selectedIds = session.CopyOperation.Sources.Select(item => item.Id)
            .Concat(selectedIds)
            .Distinct()
            .ToList();
        // The whole operation is rebuilt, which also recaptures the groups for the enlarged source
        // set.
        session.CopyOperation = CreateCopyOperation(e.Document, session.CommandName, selectedIds);
    }

    private static void QueueCopiedObject(CopyOperationSession operation, Guid objectId)
    {
        // ObservedObjectIds.Add returns false for an id already seen, so each copy is queued once,
        // in arrival order.
        if (operation == null || objectId == Guid.Empty || !operation.ObservedObjectIds.Add(objectId))
        {
            return;
        }

        operation.PendingObjectIds.Add(objectId);
    }

    /// <summary>
    /// Queues every group index carried by a copied object, but only when the sources had groups;
    /// negative indices are ignored.
    /// </summary>
    private static void QueueCopiedGroupCandidates(CopyOperationSession operation, RhinoObject copiedObject)
    {
        if (operation == null || copiedObject == null || operation.SourceGroups.Count == 0)
        {
            return;
        }

        foreach (int groupIndex in copiedObject.Attributes.GetGroupList() ?? Array.Empty<int>())
        {
            if (groupIndex >= 0)
            {
                operation.PendingGroupIndices.Add(groupIndex);
            }
        }
    }

    /// <summary>
    /// Flushes queued copies and groups under the operation's undo record. Work arriving under a
    /// different record is left queued until a later call under the right record.
    /// </summary>
    private void ApplyPendingCopyChanges(CopyOperationSession operation, RhinoDoc doc, uint undoRecordSerialNumber)
    {
        if (operation == null || doc == null || !EnsureActiveCopyUndo(operation, doc, undoRecordSerialNumber))
        {
            return;
        }

        // The previous value is restored rather than cleared, because this also runs from handlers
        // that have already set the flag.
        bool previousMutating = _mutating;
        _mutating = true;
        try
        {
            // Re-reads the groups of every copy seen so far, which picks up group membership
            // assigned after an object was first queued.
            RefreshCopiedGroupCandidates(operation, doc);
            foreach (Guid copiedObjectId in ReadyCopiedObjectIds(operation))
            {
                RhinoObject copiedObject = doc.Objects.FindId(copiedObjectId);
                if (copiedObject != null && !copiedObject.IsDeleted && !copiedObject.IsReference)
                {
                    TrackAndNameCopiedObject(operation, doc, copiedObject);
                }

                // Ready ids leave the queue whether or not they were named, so deleted or
                // reference copies do not block later ones.
                operation.PendingObjectIds.Remove(copiedObjectId);
            }

            // Runs again after naming so batch reconciliation and group matching see memberships
            // as they stand now.
            RefreshCopiedGroupCandidates(operation, doc);
            ReconcileCopyBatches(operation, doc);
            TryFinalizeCopyGroups(operation, doc, undoRecordSerialNumber);
        }
        catch (Exception ex)
        {
            ReportErrorOnce("copy-finalize", ex);
        }
        finally
        {
            _mutating = previousMutating;
        }
    }

    /// <summary>
    /// True while any copy or group still waits for processing; this decides whether a finished
    /// copy session or transform copy is kept.
    /// </summary>
    private static bool HasPendingCopyWork(CopyOperationSession operation)
    {
        return operation != null && (operation.PendingObjectIds.Count > 0 || operation.PendingGroupIndices.Count > 0);
    }

    /// <summary>
    /// Returns the queued copies that can be paired now: only those completing whole laps of the
    /// source list.
    /// </summary>
    private static IList<Guid> ReadyCopiedObjectIds(CopyOperationSession operation)
    {
        if (operation == null || operation.PendingObjectIds.Count == 0)
        {
            return Array.Empty<Guid>();
        }

        int sourceCount = operation.Sources.Count;
        if (sourceCount == 0)
        {
            // With no sources there is nothing to pair, so every queued copy is named from its own
            // attributes.
            return operation.PendingObjectIds.ToList();
        }

        // Rhino clears and reports the complete ID list after every Copy propagation lap.
        // Process only the newly completed prefix. Sources still missing from that lap stay
        // queued and are resolved against the next failure-aware list snapshot.
        int completeSnapshotCount = operation.ObservedObjectIds.Count / sourceCount * sourceCount;
        int readyCount = Math.Max(0, completeSnapshotCount - operation.AddedObjectIds.Count);
        return operation.PendingObjectIds.Take(readyCount).ToList();
    }

    /// <summary>
    /// Queues the current groups of every observed copy again; this does nothing when the sources
    /// had no groups.
    /// </summary>
    private static void RefreshCopiedGroupCandidates(CopyOperationSession operation, RhinoDoc doc)
    {
        if (operation == null || doc == null || operation.SourceGroups.Count == 0)
        {
            return;
        }

        foreach (Guid copiedId in operation.ObservedObjectIds)
        {
            RhinoObject copiedObject = doc.Objects.FindId(copiedId);
            if (copiedObject != null && !copiedObject.IsDeleted && !copiedObject.IsReference)
            {
                QueueCopiedGroupCandidates(operation, copiedObject);
            }
        }
    }

    /// <summary>
    /// Names one copy from its matched source, or from itself when no source matches.
    /// AddedObjectIds makes a second call for the same copy a no-op.
    /// </summary>
    private static void TrackAndNameCopiedObject(
        CopyOperationSession operation,
        RhinoDoc doc,
        RhinoObject copiedObject)
    {
        if (operation == null || doc == null || copiedObject == null || !operation.AddedObjectIds.Add(copiedObject.Id))
        {
            return;
        }

        CopyObjectSource assignedSource = AssignCopySource(operation, doc, copiedObject);
        // Without a matched source, the generic flag, base name and lineage all come from the
        // copied object.
        bool generic = assignedSource?.UseGenericName
            ?? ObjectNamingService.UsesGenericCopyNaming(copiedObject);
        string sourceBase = assignedSource?.BaseName
            ?? (generic ? ObjectNamingService.GetGenericNameBase(doc, copiedObject) : ObjectNamingService.GetCopySourceBase(doc, copiedObject));
        string lineageRoot = assignedSource?.LineageRoot;
        if (string.IsNullOrWhiteSpace(lineageRoot)
            && !generic
            && ObjectNamingService.TryGetInheritableRoot(copiedObject, out string inheritedRoot))
        {
            lineageRoot = inheritedRoot;
        }

        // Generic names come from one allocator per operation; other names are numbered against
        // the document and the names this operation already applied.
        string name = generic
            ? GetOrCreateGenericNameAllocator(operation, doc).Next(sourceBase)
            : ObjectNamingService.NextCopyName(doc, sourceBase, copiedObject.Id, operation.ReservedNames);
        if (ObjectNamingService.TryApplyManagedName(
            doc,
            copiedObject.Id,
            name,
            "Copy",
            0,
            generic ? "GenericShape" : string.Empty,
            false,
            true,
            lineageRoot))
        {
            // Only names that were actually applied are reserved, so the next copy in the same
            // operation skips them.
            operation.ReservedNames.Add(name);
        }
    }

    /// <summary>
    /// Created lazily on the first generic copy and reused for the rest of the operation, seeded
    /// with the observed copies and the reserved names.
    /// </summary>
    private static GenericObjectNameAllocator GetOrCreateGenericNameAllocator(CopyOperationSession operation, RhinoDoc doc)
    {
        operation.GenericNameAllocator ??= ObjectNamingService.CreateGenericNameAllocator(
            doc,
            operation.ObservedObjectIds,
            operation.ReservedNames);
        return operation.GenericNameAllocator;
    }

    /// <summary>
    /// Appends one source per live, non-reference id; Ordinal is the list position, so ordinals
    /// stay contiguous even when ids are skipped.
    /// </summary>
    private static void CaptureCopySources(
        IList<CopyObjectSource> destination,
        RhinoDoc doc,
        IEnumerable<Guid> sourceIds)
    {
        foreach (Guid sourceId in sourceIds.Distinct())
        {
            RhinoObject source = doc.Objects.FindId(sourceId);
            if (source == null || source.IsDeleted || source.IsReference)
            {
                continue;
            }

            bool generic = ObjectNamingService.UsesGenericCopyNaming(source);
            ObjectNamingService.TryGetInheritableRoot(source, out string lineageRoot);
            destination.Add(new CopyObjectSource
            {
                Ordinal = destination.Count,
                Id = source.Id,
                BaseName = generic
                    ? ObjectNamingService.GetGenericNameBase(doc, source)
                    : ObjectNamingService.GetCopySourceBase(doc, source),
                StoredName = source.Attributes.Name ?? string.Empty,
                ObjectType = source.ObjectType,
                UseGenericName = generic,
                LineageRoot = lineageRoot ?? string.Empty,
            });
        }
    }

    /// <summary>
    /// Pairs a copy with a source in four steps: same object type, then same stored name when any
    /// matches, then a ranking by group membership, then the earliest batch still missing that
    /// source. If every batch already holds all ranked candidates, a new batch opens with the top
    /// one.
    /// </summary>
    private static CopyObjectSource AssignCopySource(
        CopyOperationSession operation,
        RhinoDoc doc,
        RhinoObject copiedObject)
    {
        var candidates = operation.Sources
            .Where(candidate => candidate.ObjectType == copiedObject.ObjectType)
            .OrderBy(candidate => candidate.Ordinal)
            .ToList();
        // A copy whose type matches no source gets no source and joins no batch.
        if (candidates.Count == 0)
        {
            return null;
        }

        string copiedName = copiedObject.Attributes.Name ?? string.Empty;
        var namedCandidates = candidates
            .Where(candidate => string.Equals(candidate.StoredName, copiedName, StringComparison.Ordinal))
            .ToList();
        if (namedCandidates.Count > 0)
        {
            candidates = namedCandidates;
        }
        else if (operation.RequiresStoredNameMatch)
        {
            // The clipboard preserves object names. A missing name is an order signal.
            return null;
        }

        IList<Guid> rankedIds = CopyMembershipMatcher.RankByMembership(
            candidates.Select(candidate => new CopyMembershipCandidate
            {
                Id = candidate.Id,
                Ordinal = candidate.Ordinal,
                GroupSizes = SourceMembershipSignature(operation, candidate.Id),
            }),
            CopiedMembershipSignature(operation, doc, copiedObject));
        var candidatesById = candidates.ToDictionary(candidate => candidate.Id);
        // Candidates are reordered to the matcher's ranking, so the best membership fit fills each
        // batch first.
        candidates = rankedIds.Select(id => candidatesById[id]).ToList();

        // With sources A and B of one type, copies c1, c2 and c3 fill batch 0 with A and B, and c3
        // then opens batch 1 seeded with the top candidate.
        foreach (CopyBatch batch in operation.Batches.OrderBy(item => item.Index))
        {
            CopyObjectSource next = candidates.FirstOrDefault(candidate => !batch.ObjectMap.ContainsKey(candidate.Id));
            if (next == null)
            {
                continue;
            }

            batch.ObjectMap[next.Id] = copiedObject.Id;
            batch.CopiedObjectIds.Add(copiedObject.Id);
            // The name at pairing time is kept because naming replaces it right afterwards, and
            // reconciliation needs the original.
            batch.OriginalNames[copiedObject.Id] = copiedName;
            return next;
        }

        var opened = new CopyBatch { Index = operation.Batches.Count };
        CopyObjectSource seed = candidates[0];
        opened.ObjectMap[seed.Id] = copiedObject.Id;
        opened.CopiedObjectIds.Add(copiedObject.Id);
        opened.OriginalNames[copiedObject.Id] = copiedName;
        operation.Batches.Add(opened);
        return seed;
    }

    /// <summary>
    /// Sorted sizes of the copied-member sets of every source group that holds this source; a
    /// source in groups with 3 and 2 selected members gives [2, 3].
    /// </summary>
    private static IReadOnlyCollection<int> SourceMembershipSignature(CopyOperationSession operation, Guid sourceId)
    {
        return operation.SourceGroups
            .Where(group => group.CopiedMemberIds.Contains(sourceId))
            .Select(group => group.CopiedMemberIds.Count)
            .OrderBy(size => size)
            .ToList();
    }

    /// <summary>
    /// Counts, for each group of the copy, how many of its live members are observed copies. Zero
    /// counts are dropped and the list is sorted so it lines up with SourceMembershipSignature.
    /// </summary>
    private static IReadOnlyCollection<int> CopiedMembershipSignature(CopyOperationSession operation, RhinoDoc doc, RhinoObject copiedObject)
    {
        var signature = new List<int>();
        foreach (int groupIndex in copiedObject.Attributes.GetGroupList() ?? Array.Empty<int>())
        {
            int observedMemberCount = (doc.Groups.GroupMembers(groupIndex) ?? Array.Empty<RhinoObject>())
                .Count(member => member != null && !member.IsDeleted && operation.ObservedObjectIds.Contains(member.Id));
            if (observedMemberCount > 0)
            {
                signature.Add(observedMemberCount);
            }
        }

        signature.Sort();
        return signature;
    }

    /// <summary>
    /// Once a batch is complete, re-pairs its sources and copies by type, stored name and group
    /// signature, replacing the arrival-order pairing that AssignCopySource made.
    /// </summary>
    private static void ReconcileCopyBatches(CopyOperationSession operation, RhinoDoc doc)
    {
        if (operation == null || doc == null || operation.SourceGroups.Count == 0)
        {
            return;
        }

        // Only runs when the sources had groups, because the map feeds group expectations and
        // nothing else.
        foreach (CopyBatch batch in operation.Batches.Where(item => item.IsComplete(operation.Sources.Count)))
        {
            var sources = operation.Sources
                .Select(source => new CopyMembershipCandidate
                {
                    Id = source.Id,
                    Ordinal = source.Ordinal,
                    MatchKey = CopyMatchKey(source.ObjectType, source.StoredName),
                    GroupSizes = SourceMembershipSignature(operation, source.Id),
                })
                .ToList();
            var copied = new List<CopyMembershipCandidate>();
            // A copy's ordinal is its arrival position within the batch; deleted copies are left
            // out of the match.
            for (int i = 0; i < batch.CopiedObjectIds.Count; i++)
            {
                Guid id = batch.CopiedObjectIds[i];
                RhinoObject copiedObject = doc.Objects.FindId(id);
                if (copiedObject == null || copiedObject.IsDeleted)
                {
                    continue;
                }

                batch.OriginalNames.TryGetValue(id, out string originalName);
                copied.Add(new CopyMembershipCandidate
                {
                    Id = id,
                    Ordinal = i,
                    MatchKey = CopyMatchKey(copiedObject.ObjectType, originalName),
                    GroupSizes = CopiedMembershipSignature(operation, doc, copiedObject),
                });
            }

            IDictionary<Guid, Guid> reconciled = CopyMembershipMatcher.Reconcile(sources, copied, batch.ObjectMap);
            // Accepted only when every source keeps a partner; fewer pairs leave the existing map
            // as it is.
            if (reconciled.Count == batch.ObjectMap.Count)
            {
                // Never replace the deterministic allocation with a partial matching result.
                batch.ObjectMap.Clear();
                foreach (KeyValuePair<Guid, Guid> pair in reconciled)
                {
                    batch.ObjectMap[pair.Key] = pair.Value;
                }
            }
        }
    }

    /// <summary>
    /// Joins the numeric type and the stored name with the unit-separator character, so type and
    /// name cannot run together; a null name counts as empty.
    /// </summary>
    private static string CopyMatchKey(ObjectType objectType, string storedName)
    {
        return (int)objectType + "\u001F" + (storedName ?? string.Empty);
    }

    /// <summary>
    /// Records every document group that has at least one selected member, with its members,
    /// display name and per-layer expansion state, for later group matching and reporting.
    /// </summary>
    private void CaptureCopySourceGroups(
        IList<CopyGroupSource> destination,
        RhinoDoc doc,
        IEnumerable<Guid> selectedObjectIds)
    {
        var selected = new HashSet<Guid>(selectedObjectIds);
        if (selected.Count == 0)
        {
            return;
        }

        IDictionary<OutlinerGroupSliceKey, bool> expansion =
            _relationshipHub?.GetGroupExpansionState(doc.RuntimeSerialNumber)
            ?? new Dictionary<OutlinerGroupSliceKey, bool>();
        for (int groupIndex = 0, count = doc.Groups.Count; groupIndex < count; groupIndex++)
        {
            Group group = doc.Groups.FindIndex(groupIndex);
            if (group == null || group.IsDeleted)
            {
                continue;
            }

            RhinoObject[] members = doc.Groups.GroupMembers(groupIndex) ?? Array.Empty<RhinoObject>();
            var memberIds = members
                .Where(item => item != null && !item.IsDeleted)
                .Select(item => item.Id)
                .Distinct()
                .ToList();
            // Copied members are the selected members of this group; groups with none are ignored.
            var copiedMemberIds = memberIds.Where(selected.Contains).ToList();
            if (copiedMemberIds.Count == 0)
            {
                continue;
            }

            // Whether the group has a native name decides later whether its copy is renamed
            // natively or only in the name store.
            bool hasUserName = !string.IsNullOrWhiteSpace(doc.Groups.GroupName(groupIndex));
            string displayName = ObjectNamingService.ResolveGroupDisplayName(
                doc,
                group,
                OutlinerStrings.FormatDefaultGroupName(groupIndex + 1));
            var expansionByLayerPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (int layerIndex in members
                .Where(item => item != null && !item.IsDeleted)
                .Select(item => item.Attributes.LayerIndex)
                .Distinct())
            {
                Layer layer = doc.Layers[layerIndex];
                if (layer != null && !layer.IsDeleted)
                {
                    var sliceKey = new OutlinerGroupSliceKey(
                        group.Id,
                        layer.Id);
                    // Keyed by full path, or by name when the path is null. A slice with no stored
                    // state counts as expanded.
                    expansionByLayerPath[layer.FullPath ?? layer.Name] =
                        !expansion.TryGetValue(sliceKey, out bool storedExpanded) || storedExpanded;
                }
            }

            destination.Add(new CopyGroupSource
            {
                Index = groupIndex,
                Id = group.Id,
                DisplayName = displayName,
                HasUserName = hasUserName,
                MemberIds = memberIds,
                CopiedMemberIds = copiedMemberIds,
                PreserveOnCopy = copiedMemberIds.Count == memberIds.Count,
                ExpansionByLayerPath = expansionByLayerPath,
            });
        }
    }

    /// <summary>
    /// Matches groups created by the copy against expected groups, then names preserved ones,
    /// deletes ones that should not survive, and reports the preserved pairs to the hub.
    /// </summary>
    private void TryFinalizeCopyGroups(
        CopyOperationSession operation,
        RhinoDoc doc,
        uint undoRecordSerialNumber = 0)
    {
        if (operation == null
            || doc == null
            || operation.SourceGroups.Count == 0
            || operation.PendingGroupIndices.Count == 0
            || !EnsureActiveCopyUndo(operation, doc, undoRecordSerialNumber))
        {
            return;
        }

        var expectations = new List<CopyGroupExpectation>();
        // Each complete batch and source group pair gives one expectation with key "batch:group",
        // so batch 1 and group 4 give "1:4"; keys already satisfied are skipped.
        foreach (CopyBatch batch in operation.Batches
            .Where(item => item.IsComplete(operation.Sources.Count))
            .OrderBy(item => item.Index))
        {
            foreach (CopyGroupSource source in operation.SourceGroups.OrderBy(item => item.Index))
            {
                string key = batch.Index + ":" + source.Index;
                if (operation.MatchedExpectationKeys.Contains(key))
                {
                    continue;
                }

                var mappedMembers = new List<Guid>();
                foreach (Guid sourceMemberId in source.CopiedMemberIds)
                {
                    if (!batch.ObjectMap.TryGetValue(sourceMemberId, out Guid copiedMemberId))
                    {
                        // One unmapped member voids the whole expectation, so only fully mapped
                        // groups are matched.
                        mappedMembers.Clear();
                        break;
                    }

                    mappedMembers.Add(copiedMemberId);
                }

                if (mappedMembers.Count == source.CopiedMemberIds.Count)
                {
                    expectations.Add(new CopyGroupExpectation
                    {
                        Key = key,
                        SourceGroupIndex = source.Index,
                        BatchIndex = batch.Index,
                        Preserve = source.PreserveOnCopy,
                        MemberIds = mappedMembers,
                    });
                }
            }
        }
        if (expectations.Count == 0)
        {
            return;
        }

        var candidates = new List<CopyGroupCandidate>();
        // Iterates over a copy because deleted groups are removed from the queue inside the loop.
        foreach (int groupIndex in operation.PendingGroupIndices.ToList())
        {
            Group group = doc.Groups.FindIndex(groupIndex);
            if (group == null || group.IsDeleted)
            {
                operation.PendingGroupIndices.Remove(groupIndex);
                continue;
            }

            var memberIds = (doc.Groups.GroupMembers(groupIndex) ?? Array.Empty<RhinoObject>())
                .Where(item => item != null && !item.IsDeleted)
                .Select(item => item.Id)
                .Distinct()
                .ToList();
            // Empty groups are not offered to the matcher but stay queued.
            if (memberIds.Count > 0)
            {
                candidates.Add(new CopyGroupCandidate
                {
                    GroupIndex = groupIndex,
                    MemberIds = memberIds,
                });
            }
        }

        var sourceByIndex = operation.SourceGroups.ToDictionary(item => item.Index);
        IList<CopyGroupMatch> matches = CopyGroupMatcher.Match(expectations, candidates);
        var copiedGroupRelations = new List<OutlinerCopiedGroupRelation>();
        bool previousMutating = _mutating;
        _mutating = true;
        try
        {
            foreach (CopyGroupMatch match in matches)
            {
                if (!sourceByIndex.TryGetValue(match.Expectation.SourceGroupIndex, out CopyGroupSource source))
                {
                    continue;
                }

                bool completed = false;
                if (source.PreserveOnCopy)
                {
                    string desiredName = NextGroupCopyName(doc, source.DisplayName, match.Candidate.GroupIndex);
                    Group group = doc.Groups.FindIndex(match.Candidate.GroupIndex);
                    if (group != null && !group.IsDeleted)
                    {
                        if (source.HasUserName)
                        {
                            // A group already carrying the desired name counts as done without
                            // another rename.
                            completed = string.Equals(doc.Groups.GroupName(match.Candidate.GroupIndex), desiredName, StringComparison.OrdinalIgnoreCase)
                                || doc.Groups.ChangeGroupName(match.Candidate.GroupIndex, desiredName);
                            if (completed)
                            {
                                // The store records the native rename as user-derived, together
                                // with the source display name it came from.
                                ObjectManagerPlugin.Instance?.NameStore?.SetGroup(
                                    doc,
                                    group.Id,
                                    desiredName,
                                    OutlinerNameOwnership.UserDerivedNative,
                                    "Copy",
                                    0,
                                    string.Empty,
                                    source.DisplayName);
                            }
                        }
                        else
                        {
                            // Groups without a native name are only aliased in the name store, and
                            // the store's result decides completion.
                            completed = ObjectManagerPlugin.Instance?.NameStore?.SetGroup(
                                doc,
                                group.Id,
                                desiredName,
                                OutlinerNameOwnership.ManagedAlias,
                                "Copy",
                                0,
                                string.Empty,
                                string.Empty) == true;
                        }
                    }
                }
                else
                {
                    // Deleting the group is the completion for partial copies.
                    completed = doc.Groups.Delete(match.Candidate.GroupIndex);
                }

                if (completed)
                {
                    // Completed expectations are never matched again, and their group leaves the
                    // queue; failures stay queued for the next flush.
                    operation.MatchedExpectationKeys.Add(match.Expectation.Key);
                    operation.PendingGroupIndices.Remove(match.Candidate.GroupIndex);
                    if (source.PreserveOnCopy)
                    {
                        Group copiedGroup = doc.Groups.FindIndex(match.Candidate.GroupIndex);
                        if (copiedGroup != null && !copiedGroup.IsDeleted)
                        {
                            copiedGroupRelations.Add(new OutlinerCopiedGroupRelation
                            {
                                SourceGroupId = source.Id,
                                SourceGroupIndex = source.Index,
                                TargetGroupId = copiedGroup.Id,
                                TargetGroupIndex = copiedGroup.Index,
                                BatchIndex = match.Expectation.BatchIndex,
                                ExpansionByTargetLayerId = ResolveCopiedGroupExpansion(
                                    doc,
                                    copiedGroup.Index,
                                    source.ExpansionByLayerPath),
                            });
                        }
                    }
                }
            }
        }
        finally
        {
            _mutating = previousMutating;
        }

        // Reported after _mutating is restored, using the source document serial number so pasted
        // groups relate to the document they were copied from.
        _relationshipHub?.ReportGroupsCopied(
            operation.SourceDocumentSerialNumber,
            operation.DocumentSerialNumber,
            copiedGroupRelations);
    }

    /// <summary>
    /// Maps each layer of the copied group to an expansion state, matching by layer path. When the
    /// source had exactly one layer, its state also applies to layers the copy moved to; otherwise
    /// unknown layers count as expanded.
    /// </summary>
    private static IDictionary<Guid, bool> ResolveCopiedGroupExpansion(
        RhinoDoc doc,
        int targetGroupIndex,
        IDictionary<string, bool> sourceExpansionByLayerPath)
    {
        var result = new Dictionary<Guid, bool>();
        IDictionary<string, bool> paths = sourceExpansionByLayerPath
            ?? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        bool fallbackExpanded = paths.Count == 1
            ? paths.Values.First()
            : true;
        foreach (int layerIndex in (doc?.Groups.GroupMembers(targetGroupIndex) ?? Array.Empty<RhinoObject>())
            .Where(item => item != null && !item.IsDeleted)
            .Select(item => item.Attributes.LayerIndex)
            .Distinct())
        {
            Layer layer = doc.Layers[layerIndex];
            if (layer == null || layer.IsDeleted)
            {
                continue;
            }

            string path = layer.FullPath ?? layer.Name;
            result[layer.Id] = paths.TryGetValue(path, out bool expanded)
                ? expanded
                : fallbackExpanded;
        }

        return result;
    }

    /// <summary>
    /// Binds the operation to the first non-zero undo record it sees and afterwards accepts only
    /// that record. With record 12 bound and 13 current, it returns false and the work stays
    /// queued.
    /// </summary>
    private static bool EnsureActiveCopyUndo(
        CopyOperationSession operation,
        RhinoDoc doc,
        uint undoRecordSerialNumber = 0)
    {
        uint activeRecord = doc.CurrentUndoRecordSerialNumber;
        // The document's active record wins; the passed serial number is only used when no record
        // is active.
        uint sessionRecord = activeRecord == 0 ? undoRecordSerialNumber : activeRecord;
        if (sessionRecord == 0)
        {
            return false;
        }

        if (operation.UndoRecordSerialNumber == 0)
        {
            operation.UndoRecordSerialNumber = sessionRecord;
        }

        return operation.UndoRecordSerialNumber == sessionRecord;
    }

    /// <summary>
    /// Returns the first numbered name in the source's copy series, starting at 1, that no other
    /// group holds natively and that is absent from the effective group names. The loop has no
    /// upper bound and ends at the first free number.
    /// </summary>
    private static string NextGroupCopyName(RhinoDoc doc, string sourceName, int copiedGroupIndex)
    {
        string stem = ObjectNamingService.GetCopySeriesBase(sourceName);
        ISet<string> names = ObjectNamingService.GetEffectiveGroupNames(doc);
        for (int number = 1; ; number++)
        {
            string candidate = OutlinerStrings.FormatNumberedCopyName(stem, number);
            Group existing = doc.Groups.FindName(candidate);
            // A native clash with the target group itself is allowed, so a group already named the
            // candidate can keep it.
            if (existing != null && existing.Index != copiedGroupIndex)
            {
                continue;
            }

            if (!names.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Gives every output of the session one shared operation name, then tries to name the inputs
    /// once.
    /// </summary>
    private static void NameSemanticOutputs(NamingCommandSession session, RhinoDoc doc)
    {
        List<RhinoObject> outputs = session.OutputIds
            .Select(id => doc.Objects.FindId(id))
            .Where(item => item != null)
            .ToList();
        // Base name and number are fixed at the first output, so outputs added later in the same
        // command share one operation number.
        if (session.OperationNumber == 0)
        {
            session.OperationBaseName = GetOperationBaseName(session, doc, outputs);
            // The session's reserved names take part in numbering, so names this session already
            // applied are not handed out again.
            session.OperationNumber = ObjectNamingService.NextOperationNumber(doc, session.OperationBaseName, session.ReservedNames);
        }

        // Every output of the operation gets the same name, e.g. "Box.001" or "Part ExtrudeCrv.001".
        string name = ObjectNamingService.FormatOperationPrefix(session.OperationBaseName, session.OperationNumber);
        foreach (RhinoObject output in outputs)
        {
            if (ObjectNamingService.TryApplyManagedName(
                doc,
                output.Id,
                name,
                session.CommandName,
                session.OperationNumber,
                string.Empty,
                false,
                true,
                session.OperationRootName))
            {
                // Reserved only when applied, so a failed rename does not use up the name.
                session.ReservedNames.Add(name);
            }
        }

        // Inputs that cannot be resolved yet are tried again when the next output arrives.
        session.InputsNamed = session.InputsNamed || TryNameInputs(session, doc, outputs, name);
    }

    /// <summary>
    /// Derives the operation base name: the plain command name, a boolean relationship, or "root
    /// Command", in that order of preference.
    /// </summary>
    private static string GetOperationBaseName(NamingCommandSession session, RhinoDoc doc, IEnumerable<RhinoObject> outputs)
    {
        if (!DerivedNamingPolicy.TracksInputs(session.CommandName))
        {
            return session.CommandName;
        }

        // Without any prompt stage, the preselection becomes stage 0.
        if (session.InputStages.Count == 0 && session.PreselectedObjectIds.Count > 0)
        {
            AddInputObjects(session, doc, 0, session.PreselectedObjectIds);
        }

        // When no stage holds objects, the history parents of the outputs become stage 0, so
        // commands run with history still find their operands.
        if (!session.InputStages.Any(stage => stage.ObjectIds.Count > 0))
        {
            IEnumerable<Guid> parentIds = (outputs ?? Enumerable.Empty<RhinoObject>())
                .Where(item => item != null)
                .SelectMany(item => item.HistoryParents() ?? Array.Empty<Guid>())
                .Distinct()
                .ToList();
            AddInputObjects(session, doc, 0, parentIds);
        }

        // Ordered operands must not collapse into an order-insensitive set signature.
        var candidateGroups = session.InputStages
            .Select(stage => (IList<DerivedNamingCandidate>)stage.ObjectIds
                .Where(session.InputObjects.ContainsKey)
                .Select(objectId => session.InputObjects[objectId])
                .Select(source => new DerivedNamingCandidate
                {
                    Key = source.Id.ToString("D"),
                    RootName = source.RootName,
                    DisplayName = source.DisplayName,
                })
                .ToList())
            .ToList();
        // A relationship result also sets the root that outputs inherit as lineage.
        if (DerivedNamingPolicy.TryResolveRelationship(session.CommandName, candidateGroups, out DerivedNamingRelationship relationship))
        {
            session.OperationRootName = relationship.RootName;
            return OutlinerStrings.FormatBooleanRelationship(relationship);
        }

        if (!DerivedNamingPolicy.TryResolveRoot(session.CommandName, candidateGroups, out string root))
        {
            return session.CommandName;
        }

        session.OperationRootName = root;
        // With root "Part" and command ExtrudeCrv this gives "Part ExtrudeCrv", which is then
        // numbered as "Part ExtrudeCrv.001".
        return string.Format("{0} {1}", root, session.CommandName);
    }

    /// <summary>
    /// Names the curve inputs of Pipe and Sweep1 after the operation prefix. Other commands return
    /// true at once, so they are not retried; false means the inputs are not resolvable yet.
    /// </summary>
    private static bool TryNameInputs(NamingCommandSession session, RhinoDoc doc, IEnumerable<RhinoObject> outputs, string prefix)
    {
        if (!session.TracksInputs)
        {
            return true;
        }

        if (!string.Equals(session.CommandName, "Pipe", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(session.CommandName, "Sweep1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Seeds stage 0 from the preselection without snapshots, so the rail lookup below has a
        // stage to read.
        if (session.InputStages.Count == 0 && session.PreselectedObjectIds.Count > 0)
        {
            session.GetOrCreateStage(0).Add(session.PreselectedObjectIds);
        }

        var parentIds = new HashSet<Guid>(outputs
            .SelectMany(item => item.HistoryParents() ?? Array.Empty<Guid>())
            .Where(id => id != Guid.Empty));
        // When the outputs list history parents, only parents qualify; when they list none, every
        // id is kept. In both cases only live, non-reference curves survive.
        Func<IEnumerable<Guid>, List<Guid>> resolveCurveStage = ids => ids
            .Distinct()
            .Where(id => parentIds.Count == 0 || parentIds.Contains(id))
            .Where(id =>
            {
                RhinoObject inputObject = doc.Objects.FindId(id);
                return inputObject != null
                    && !inputObject.IsDeleted
                    && !inputObject.IsReference
                    && inputObject.ObjectType == ObjectType.Curve;
            })
            .ToList();

        if (string.Equals(session.CommandName, "Pipe", StringComparison.OrdinalIgnoreCase))
        {
            List<Guid> rails = resolveCurveStage(session.InputStages[0].ObjectIds);
            if (rails.Count == 0)
            {
                return false;
            }

            // A single rail is named without a number; several rails are numbered.
            NameRoleObjects(doc, rails, prefix, "Rail", rails.Count > 1, session);
            return true;
        }

        if (!string.Equals(session.CommandName, "Sweep1", StringComparison.OrdinalIgnoreCase)
            || session.InputStages.Count < 2)
        {
            return false;
        }

        // Sweep1 reads rails from the first stage and profiles from the second, and needs curves
        // in both before it names anything.
        List<Guid> railIds = resolveCurveStage(session.InputStages[0].ObjectIds);
        List<Guid> profileIds = resolveCurveStage(session.InputStages[1].ObjectIds);
        if (railIds.Count == 0 || profileIds.Count == 0)
        {
            return false;
        }

        NameRoleObjects(doc, railIds, prefix, "Rail", railIds.Count > 1, session);
        // Profiles are always numbered, even when there is only one.
        NameRoleObjects(doc, profileIds, prefix, "Profile", true, session);
        return true;
    }

    /// <summary>
    /// With prefix "Sweep1.001", one rail gets "Sweep1.001 Rail", and profiles get "Sweep1.001
    /// Profile.001", "Sweep1.001 Profile.002" and so on, in stage order.
    /// </summary>
    private static void NameRoleObjects(
        RhinoDoc doc,
        IList<Guid> objectIds,
        string prefix,
        string role,
        bool alwaysNumber,
        NamingCommandSession session)
    {
        for (int i = 0; i < objectIds.Count; i++)
        {
            string name = alwaysNumber
                ? string.Format("{0} {1}.{2:000}", prefix, role, i + 1)
                : prefix + " " + role;
            ObjectNamingService.TryApplyManagedName(
                doc,
                objectIds[i],
                name,
                session.CommandName,
                session.OperationNumber,
                role,
                true,
                false,
                null);
        }
    }

    /// <summary>
    /// Runs the poll timer only while some session tracks inputs, so it stays idle between
    /// commands.
    /// </summary>
    private void UpdateInputTimer()
    {
        if (_sessions.Values.Any(session => session.TracksInputs))
        {
            _inputTimer.Start();
        }
        else
        {
            _inputTimer.Stop();
        }
    }

    private void ReportErrorOnce(string context, Exception exception)
    {
        // Keyed by context alone, so later failures in the same context stay silent even with a
        // different message.
        if (!_reportedErrors.Add(context))
        {
            return;
        }

        RhinoApp.WriteLine("Object Outliner smart naming skipped {0}: {1}", context, exception.Message);
    }

    /// <summary>
    /// State of one tracked command in one document, from OnBeginCommand until it is removed by the
    /// next command, an undo record end or a document open.
    /// </summary>
    private sealed class NamingCommandSession
    {
        public NamingCommandSession(uint documentSerialNumber, string commandName, bool isCopy, bool capturesClipboard, bool tracksInputs, IEnumerable<Guid> preselectedObjectIds)
        {
            DocumentSerialNumber = documentSerialNumber;
            CommandName = commandName;
            IsCopy = isCopy;
            CapturesClipboard = capturesClipboard;
            TracksInputs = tracksInputs;
            PreselectedObjectIds = new List<Guid>(preselectedObjectIds ?? Enumerable.Empty<Guid>());
        }

        public uint DocumentSerialNumber { get; }
        public string CommandName { get; }
        public bool IsCopy { get; }
        public bool CapturesClipboard { get; }
        public bool TracksInputs { get; }
        public IList<Guid> PreselectedObjectIds { get; }
        /// <summary>
        /// Ordered by the first time each getter was seen; stage 0 holds the preselection or
        /// history parents.
        /// </summary>
        public IList<InputStage> InputStages { get; } = new List<InputStage>();
        /// <summary>
        /// Snapshots taken before renaming, so derived names use the inputs' original names and
        /// roots.
        /// </summary>
        public IDictionary<Guid, InputObjectSnapshot> InputObjects { get; } = new Dictionary<Guid, InputObjectSnapshot>();
        public IList<Guid> OutputIds { get; } = new List<Guid>();
        public ISet<string> ReservedNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zero until the first output is named, after which the number stays fixed for the
        /// command.
        /// </summary>
        public int OperationNumber { get; set; }
        public string OperationBaseName { get; set; }
        public string OperationRootName { get; set; }
        public bool InputsNamed { get; set; }
        public CopyOperationSession CopyOperation { get; set; }
        public bool CommandEnded { get; set; }

        /// <summary>
        /// Linear lookup by getter serial number; a new stage is appended at the end, which fixes
        /// operand order.
        /// </summary>
        public InputStage GetOrCreateStage(uint serialNumber)
        {
            InputStage stage = InputStages.FirstOrDefault(candidate => candidate.SerialNumber == serialNumber);
            if (stage != null)
            {
                return stage;
            }

            var opened = new InputStage(serialNumber);
            InputStages.Add(opened);
            return opened;
        }
    }

    /// <summary>
    /// Ordered, duplicate-free ids picked at one getter prompt.
    /// </summary>
    private sealed class InputStage
    {
        public InputStage(uint serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public uint SerialNumber { get; }
        public IList<Guid> ObjectIds { get; } = new List<Guid>();

        /// <summary>
        /// Empty ids and ids already present are skipped, and first-seen order is kept.
        /// </summary>
        public void Add(IEnumerable<Guid> objectIds)
        {
            foreach (Guid id in objectIds)
            {
                if (id != Guid.Empty && !ObjectIds.Contains(id))
                {
                    ObjectIds.Add(id);
                }
            }
        }
    }

    /// <summary>
    /// Name data of an input taken when it was first seen, later fed to the naming policy as a
    /// candidate.
    /// </summary>
    private sealed class InputObjectSnapshot
    {
        public Guid Id { get; set; }
        public ObjectType ObjectType { get; set; }
        public string RootName { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Progress of one copy: the sources and their groups, the copies seen and queued, the batches
    /// pairing them, and the group expectations already met.
    /// </summary>
    private sealed class CopyOperationSession
    {
        public CopyOperationSession(uint documentSerialNumber, string commandName, string transformEventId = null)
        {
            DocumentSerialNumber = documentSerialNumber;
            // Defaults to the target document; CloneCopyOperation overwrites it with the
            // clipboard's origin.
            SourceDocumentSerialNumber = documentSerialNumber;
            CommandName = commandName;
            TransformEventId = transformEventId ?? string.Empty;
        }

        public uint DocumentSerialNumber { get; }
        public uint SourceDocumentSerialNumber { get; set; }
        public string CommandName { get; }
        public string TransformEventId { get; }
        public bool RequiresStoredNameMatch { get; set; }
        /// <summary>
        /// Zero until EnsureActiveCopyUndo binds the first non-zero record.
        /// </summary>
        public uint UndoRecordSerialNumber { get; set; }
        public bool CompletionObserved { get; set; }
        public GenericObjectNameAllocator GenericNameAllocator { get; set; }
        public IList<CopyObjectSource> Sources { get; } = new List<CopyObjectSource>();
        public IList<CopyGroupSource> SourceGroups { get; } = new List<CopyGroupSource>();
        public IList<CopyBatch> Batches { get; } = new List<CopyBatch>();
        /// <summary>
        /// Copies already paired and named; ReadyCopiedObjectIds subtracts this count from the
        /// completed laps.
        /// </summary>
        public ISet<Guid> AddedObjectIds { get; } = new HashSet<Guid>();
        /// <summary>
        /// Every copy ever queued, including ones later found deleted; its size drives the lap
        /// arithmetic.
        /// </summary>
        public ISet<Guid> ObservedObjectIds { get; } = new HashSet<Guid>();
        public IList<Guid> PendingObjectIds { get; } = new List<Guid>();
        /// <summary>
        /// Group indices seen on copies or in group events, waiting for a match or deletion.
        /// </summary>
        public ISet<int> PendingGroupIndices { get; } = new HashSet<int>();
        public ISet<string> MatchedExpectationKeys { get; } = new HashSet<string>(StringComparer.Ordinal);
        public ISet<string> ReservedNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class CopyObjectSource
    {
        public int Ordinal { get; set; }
        public Guid Id { get; set; }
        public string BaseName { get; set; }
        public string StoredName { get; set; }
        public ObjectType ObjectType { get; set; }
        public bool UseGenericName { get; set; }
        public string LineageRoot { get; set; }
    }

    /// <summary>
    /// One full copy of the source set. ObjectMap pairs source ids with copied ids, and
    /// OriginalNames keeps each copy's name from before naming.
    /// </summary>
    private sealed class CopyBatch
    {
        public int Index { get; set; }
        public IDictionary<Guid, Guid> ObjectMap { get; } = new Dictionary<Guid, Guid>();
        public IList<Guid> CopiedObjectIds { get; } = new List<Guid>();
        public IDictionary<Guid, string> OriginalNames { get; } = new Dictionary<Guid, string>();

        /// <summary>
        /// A batch is complete once every source has a partner; with three sources, three entries
        /// complete it, and with no sources no batch is ever complete.
        /// </summary>
        public bool IsComplete(int sourceCount)
        {
            return sourceCount > 0 && ObjectMap.Count == sourceCount;
        }
    }

    /// <summary>
    /// A source group as captured before copying: all its live members, the subset being copied,
    /// and the expansion state of each layer it spans.
    /// </summary>
    private sealed class CopyGroupSource
    {
        public int Index { get; set; }
        public Guid Id { get; set; }
        public string DisplayName { get; set; }
        public bool HasUserName { get; set; }
        public bool PreserveOnCopy { get; set; }
        public IList<Guid> MemberIds { get; set; } = new List<Guid>();
        public IList<Guid> CopiedMemberIds { get; set; } = new List<Guid>();
        public IDictionary<string, bool> ExpansionByLayerPath { get; set; } =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }
}
