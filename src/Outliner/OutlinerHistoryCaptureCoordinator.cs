/*
 * Collects the IDs of objects added or replaced while a command runs and, when that command ends
 * successfully, reads their history relations and hands them to the relationship hub. Sessions are
 * kept per document runtime serial number, one per begun command. Object events feed only the
 * newest session, and EndCommand closes the most recent session with a matching name. A document's
 * sessions are dropped when it opens or closes, and nothing is recorded while the load monitor
 * reports the document as not ready. The constructor subscribes every handler and Dispose
 * unsubscribes them.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;

namespace ObjectManager.Outliner;

internal sealed class OutlinerHistoryCaptureCoordinator : IDisposable
{
    private readonly DocumentLoadMonitor _documentLoadMonitor;
    private readonly OutlinerRelationshipHub _relationshipHub;
    /// <summary>
    /// Each list runs from oldest to newest begun command, so a command started inside another is
    /// appended at the end.
    /// </summary>
    private readonly IDictionary<uint, List<CaptureSession>> _sessions = new Dictionary<uint, List<CaptureSession>>();
    /// <summary>
    /// Set on the first read failure, so at most one console message is printed over the
    /// coordinator's lifetime.
    /// </summary>
    private bool _reportedReadError;
    private bool _disposed;

    public OutlinerHistoryCaptureCoordinator(
        DocumentLoadMonitor documentLoadMonitor,
        OutlinerRelationshipHub relationshipHub)
    {
        _documentLoadMonitor = documentLoadMonitor;
        _relationshipHub = relationshipHub;
        Command.BeginCommand += OnBeginCommand;
        Command.EndCommand += OnEndCommand;
        RhinoDoc.AddRhinoObject += OnRhinoObjectAdded;
        RhinoDoc.ReplaceRhinoObject += OnRhinoObjectReplaced;
        RhinoDoc.CloseDocument += OnDocumentClosed;
        // With no monitor, IsDocumentReady treats every document as ready.
        if (_documentLoadMonitor != null)
            _documentLoadMonitor.DocumentOpening += OnDocumentOpening;
    }

    public void Dispose()
    {
        // Repeated calls return here, so handlers are never removed twice.
        if (_disposed)
            return;
        _disposed = true;
        Command.BeginCommand -= OnBeginCommand;
        Command.EndCommand -= OnEndCommand;
        RhinoDoc.AddRhinoObject -= OnRhinoObjectAdded;
        RhinoDoc.ReplaceRhinoObject -= OnRhinoObjectReplaced;
        RhinoDoc.CloseDocument -= OnDocumentClosed;
        if (_documentLoadMonitor != null)
            _documentLoadMonitor.DocumentOpening -= OnDocumentOpening;
        _sessions.Clear();
    }

    private void OnBeginCommand(object? sender, CommandEventArgs e)
    {
        // A command begun before the document is ready gets no session, so its EndCommand finds no
        // match and returns early.
        if (_disposed || !IsDocumentReady(e.DocumentRuntimeSerialNumber))
            return;
        if (!_sessions.TryGetValue(e.DocumentRuntimeSerialNumber, out var sessions))
        {
            sessions = new List<CaptureSession>();
            _sessions[e.DocumentRuntimeSerialNumber] = sessions;
        }
        sessions.Add(new CaptureSession(e.CommandEnglishName));
    }

    private void OnEndCommand(object? sender, CommandEventArgs e)
    {
        if (!_sessions.TryGetValue(e.DocumentRuntimeSerialNumber, out var sessions))
            return;
        // If the list is [Move, Copy, Move] and Move ends, index 2 is taken, leaving [Move, Copy].
        var index = FindSessionIndex(sessions, e.CommandEnglishName);
        if (index < 0)
            return;
        var session = sessions[index];
        sessions.RemoveAt(index);
        // Empty lists are removed so the dictionary does not keep serial numbers for documents
        // with no running command.
        if (sessions.Count == 0)
            _sessions.Remove(e.DocumentRuntimeSerialNumber);

        // The session is already removed at this point, so candidates from a failed or cancelled
        // command are discarded.
        if (e.CommandResult != Result.Success || session.CandidateIds.Count == 0)
            return;
        // Falls back to a serial-number lookup when the event carries no document.
        var doc = e.Document ?? RhinoDoc.FromRuntimeSerialNumber(e.DocumentRuntimeSerialNumber);
        ReportHistory(doc, session.CandidateIds);
    }

    private void OnRhinoObjectAdded(object? sender, RhinoObjectEventArgs e)
    {
        var doc = sender as RhinoDoc ?? e.TheObject?.Document;
        TrackCandidate(doc, e.ObjectId);
    }

    private void OnRhinoObjectReplaced(object? sender, RhinoReplaceObjectEventArgs e)
    {
        var doc = e.Document
            ?? e.NewRhinoObject?.Document
            ?? sender as RhinoDoc;
        // Records the replacing object's ID when it is available, otherwise the ID from the event.
        TrackCandidate(doc, e.NewRhinoObject?.Id ?? e.ObjectId);
    }

    private void TrackCandidate(RhinoDoc? doc, Guid objectId)
    {
        if (_disposed || doc == null || objectId == Guid.Empty || !IsDocumentReady(doc.RuntimeSerialNumber))
            return;
        if (!_sessions.TryGetValue(doc.RuntimeSerialNumber, out var sessions) || sessions.Count == 0)
            return;
        // Only the newest session receives the ID, and the set ignores repeats of the same object.
        sessions[^1].CandidateIds.Add(objectId);
    }

    private void ReportHistory(RhinoDoc? doc, IEnumerable<Guid> candidateIds)
    {
        // Returns without notifying the hub when the document has no history records at all.
        if (doc == null || _relationshipHub == null || doc.Objects.HistoryRecordCount <= 0)
            return;

        var models = new List<OutlinerHistoryModel>();
        foreach (var objectId in candidateIds.Where(id => id != Guid.Empty).Distinct())
        {
            try
            {
                var rhinoObject = doc.Objects.FindId(objectId);
                // Skips deleted, reference and history-less objects before any history query is
                // made.
                if (rhinoObject == null || rhinoObject.IsDeleted || rhinoObject.IsReference || !rhinoObject.HasHistoryRecord())
                    continue;
                if (OutlinerHistoryReader.TryRead(
                    doc,
                    objectId,
                    out var history,
                    out _) &&
                    history != null &&
                    history.HasRelations)
                {
                    models.Add(history);
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed so the remaining candidates are still read, even
                // after the message has been printed once.
                if (_reportedReadError)
                    continue;
                _reportedReadError = true;
                RhinoApp.WriteLine("Object Outliner skipped History capture: {0}", ex.Message);
            }
        }

        // The hub is called even when no candidate had relations, in which case it receives an
        // empty list.
        _relationshipHub.ReportHistory(doc.RuntimeSerialNumber, models);
    }

    private static int FindSessionIndex(
        IList<CaptureSession> sessions,
        string commandName)
    {
        // Searches from the end, so the innermost running command with that name is matched.
        for (var index = sessions.Count - 1; index >= 0; index--)
        {
            if (string.Equals(sessions[index].CommandName, commandName, StringComparison.OrdinalIgnoreCase))
                return index;
        }

        return -1;
    }

    private bool IsDocumentReady(uint documentSerialNumber)
    {
        return _documentLoadMonitor == null || _documentLoadMonitor.IsReady(documentSerialNumber);
    }

    private void OnDocumentOpening(object? sender, DocumentLoadStateEventArgs e)
    {
        // Clears leftover sessions when a document with this serial number begins opening.
        _sessions.Remove(e.DocumentSerialNumber);
    }

    private void OnDocumentClosed(object? sender, DocumentEventArgs e)
    {
        _sessions.Remove(e.DocumentSerialNumber);
    }

    private sealed class CaptureSession
    {
        public CaptureSession(string? commandName)
        {
            // A null command name is stored as empty, so FindSessionIndex never compares against
            // null.
            CommandName = commandName ?? string.Empty;
        }

        public string CommandName { get; }

        public ISet<Guid> CandidateIds { get; } = new HashSet<Guid>();
    }
}
