/*
 * Carries relationship observations between parts of one process, keyed by Rhino document serial
 * number. Reports of command input, copied groups and history are filtered and raised as events.
 * Copied groups and history are also queued per document, so a consumer that was not listening can
 * drain them later with the Take methods, which remove what they return. Group expansion state is
 * kept per document as a map that can be replaced or patched, and readers get a copy. One lock
 * guards all three per-document maps, and events are raised after it is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace ObjectManager.Outliner;

/// <summary>
/// Payload of CommandInputObserved; the hub fills it in ReportCommandInput and keeps no copy.
/// </summary>
internal sealed class OutlinerCommandInputObservedEventArgs : EventArgs
{
    public uint DocumentSerialNumber { get; set; }
    public Guid ObjectId { get; set; }
    public uint GetterSerialNumber { get; set; }
    public ObjectType GeometryFilter { get; set; }
}

/// <summary>
/// One copied group, named by both its source and target id and index; relations without a
/// TargetGroupId are dropped by ReportGroupsCopied.
/// </summary>
internal sealed class OutlinerCopiedGroupRelation
{
    public Guid SourceGroupId { get; set; }
    public int SourceGroupIndex { get; set; }
    public Guid TargetGroupId { get; set; }
    public int TargetGroupIndex { get; set; }
    public int BatchIndex { get; set; }
    /// <summary>
    /// Starts as an empty map, so readers need no null check unless a caller assigns null.
    /// </summary>
    public IDictionary<Guid, bool> ExpansionByTargetLayerId { get; set; } = new Dictionary<Guid, bool>();
}

internal sealed class OutlinerGroupsCopiedEventArgs : EventArgs
{
    public uint SourceDocumentSerialNumber { get; set; }
    public uint TargetDocumentSerialNumber { get; set; }
    public IList<OutlinerCopiedGroupRelation> Relations { get; set; } = new List<OutlinerCopiedGroupRelation>();
}

internal sealed class OutlinerHistoryObservedEventArgs : EventArgs
{
    public uint DocumentSerialNumber { get; set; }
    public IList<OutlinerHistoryModel> Relations { get; set; } = new List<OutlinerHistoryModel>();
}

/// <summary>
/// Same-process, document-scoped mailbox for relationships that RhinoCommon does not
/// expose directly.  It never resolves source objects as structural members; those are
/// still resolved later by the owning document's current object identity.
/// </summary>
internal sealed class OutlinerRelationshipHub
{
    /// <summary>
    /// Guards the three dictionaries below; every read and write of them happens inside this lock.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by document serial number; each value is that document's group expansion map.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<OutlinerGroupSliceKey, bool>> _groupExpansionByDocument = new();
    /// <summary>
    /// Copied-group relations waiting to be taken, keyed by target document serial; reports append,
    /// so repeated relations are kept.
    /// </summary>
    private readonly Dictionary<uint, List<OutlinerCopiedGroupRelation>> _pendingCopiedGroups = new();
    /// <summary>
    /// Pending history per document, keyed by object id, so a later report for the same object
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<Guid, OutlinerHistoryModel>> _pendingHistory = new();

    public event EventHandler<OutlinerCommandInputObservedEventArgs> CommandInputObserved;
    public event EventHandler<OutlinerGroupsCopiedEventArgs> GroupsCopied;
    public event EventHandler<OutlinerHistoryObservedEventArgs> HistoryObserved;

    public void ReportCommandInput(uint documentSerialNumber, Guid objectId, uint getterSerialNumber, ObjectType geometryFilter)
    {
        // Serial 0 and the empty Guid are treated as no document and no object; such reports raise
        // nothing.
        if (documentSerialNumber == 0 || objectId == Guid.Empty)
        {
            return;
        }

        // Command input is not queued, so only handlers subscribed at this moment see it.
        CommandInputObserved?.Invoke(this, new OutlinerCommandInputObservedEventArgs
        {
            DocumentSerialNumber = documentSerialNumber,
            ObjectId = objectId,
            GetterSerialNumber = getterSerialNumber,
            GeometryFilter = geometryFilter
        });
    }

    public void ReportGroupsCopied(
        uint sourceDocumentSerialNumber,
        uint targetDocumentSerialNumber,
        IEnumerable<OutlinerCopiedGroupRelation> relations)
    {
        // ToList evaluates the input once, so the same filtered list is both queued and sent to
        // handlers.
        var materialized = (relations ?? Enumerable.Empty<OutlinerCopiedGroupRelation>())
            .Where(item => item is not null && item.TargetGroupId != Guid.Empty)
            .ToList();
        // Only the target serial is checked; a source serial of 0 reaches handlers unchanged.
        if (targetDocumentSerialNumber == 0 || materialized.Count == 0)
        {
            return;
        }

        lock (_sync)
        {
            if (!_pendingCopiedGroups.TryGetValue(targetDocumentSerialNumber, out var pending))
            {
                pending = new List<OutlinerCopiedGroupRelation>();
                _pendingCopiedGroups[targetDocumentSerialNumber] = pending;
            }
            // The queue and the event share the same relation objects, so a handler that changes a
            // relation also changes what TakePendingCopiedGroups later returns.
            pending.AddRange(materialized);
        }

        // Raised after the lock is released, so handlers run without holding _sync.
        GroupsCopied?.Invoke(this, new OutlinerGroupsCopiedEventArgs
        {
            SourceDocumentSerialNumber = sourceDocumentSerialNumber,
            TargetDocumentSerialNumber = targetDocumentSerialNumber,
            Relations = materialized
        });
    }

    public void ReportHistory(uint documentSerialNumber, IEnumerable<OutlinerHistoryModel> relations)
    {
        // Each kept entry is cloned, which removes empty and repeated parent and child ids and
        // detaches it from the caller's lists.
        var materialized = (relations ?? Enumerable.Empty<OutlinerHistoryModel>())
            .Where(item => item is not null && item.ObjectId != Guid.Empty && item.HasRelations)
            .Select(CloneHistory)
            .ToList();
        if (documentSerialNumber == 0 || materialized.Count == 0)
        {
            return;
        }

        lock (_sync)
        {
            if (!_pendingHistory.TryGetValue(documentSerialNumber, out var pending))
            {
                pending = new();
                _pendingHistory[documentSerialNumber] = pending;
            }
            foreach (var relation in materialized)
            {
                // A second clone keeps the queued entry apart from the one in the event payload;
                // if one object appears twice in a call, the queue keeps the later entry while the
                // event carries both.
                pending[relation.ObjectId] = CloneHistory(relation);
            }
        }

        HistoryObserved?.Invoke(this, new OutlinerHistoryObservedEventArgs
        {
            DocumentSerialNumber = documentSerialNumber,
            Relations = materialized
        });
    }

    /// <summary>Publish the UI's logical group expansion state for the owning RhinoDoc.</summary>
    public void ReplaceGroupExpansionState(uint documentSerialNumber, IDictionary<OutlinerGroupSliceKey, bool> state)
    {
        if (documentSerialNumber == 0)
        {
            return;
        }
        lock (_sync)
        {
            // The map is copied, so later edits to the caller's dictionary do not reach the hub; a
            // null state clears the document's expansion map.
            _groupExpansionByDocument[documentSerialNumber] = new Dictionary<OutlinerGroupSliceKey, bool>(
                state ?? new Dictionary<OutlinerGroupSliceKey, bool>());
        }
    }

    public void SetGroupExpansionState(uint documentSerialNumber, OutlinerGroupSliceKey key, bool expanded)
    {
        if (documentSerialNumber == 0)
        {
            return;
        }
        lock (_sync)
        {
            // Creates the document's map on first use, so a single key can be set before any full
            // replacement.
            if (!_groupExpansionByDocument.TryGetValue(documentSerialNumber, out var states))
            {
                states = new Dictionary<OutlinerGroupSliceKey, bool>();
                _groupExpansionByDocument[documentSerialNumber] = states;
            }
            states[key] = expanded;
        }
    }

    public IDictionary<OutlinerGroupSliceKey, bool> GetGroupExpansionState(uint documentSerialNumber)
    {
        lock (_sync)
        {
            // Returns a copy that callers may edit freely; an unknown serial, including 0 since it
            // is never stored, gives an empty map.
            return _groupExpansionByDocument.TryGetValue(documentSerialNumber, out var states)
                ? new Dictionary<OutlinerGroupSliceKey, bool>(states)
                : new Dictionary<OutlinerGroupSliceKey, bool>();
        }
    }

    /// <summary>Consume the pending copied-group relations for the target document.</summary>
    public IList<OutlinerCopiedGroupRelation> TakePendingCopiedGroups(uint documentSerialNumber)
    {
        lock (_sync)
        {
            if (!_pendingCopiedGroups.TryGetValue(documentSerialNumber, out var pending))
            {
                return new List<OutlinerCopiedGroupRelation>();
            }
            // Removing before returning makes the take one-shot: a second call gets an empty list
            // until new relations are reported.
            _pendingCopiedGroups.Remove(documentSerialNumber);
            return pending.ToList();
        }
    }

    /// <summary>Consume the pending history relation observations for the document.</summary>
    public IList<OutlinerHistoryModel> TakePendingHistory(uint documentSerialNumber)
    {
        lock (_sync)
        {
            if (!_pendingHistory.TryGetValue(documentSerialNumber, out var pending))
            {
                return new List<OutlinerHistoryModel>();
            }
            _pendingHistory.Remove(documentSerialNumber);
            // Returned entries are fresh clones, in whatever order the dictionary enumerates.
            return pending.Values.Select(CloneHistory).ToList();
        }
    }

    /// <summary>Release all process-local bridge state owned by a document.</summary>
    public void ForgetDocument(uint documentSerialNumber)
    {
        lock (_sync)
        {
            // Clears expansion state and both queues together; payloads that handlers already
            // received are not affected.
            _groupExpansionByDocument.Remove(documentSerialNumber);
            _pendingCopiedGroups.Remove(documentSerialNumber);
            _pendingHistory.Remove(documentSerialNumber);
        }
    }

    private static OutlinerHistoryModel CloneHistory(OutlinerHistoryModel source)
    {
        // Builds new lists without Guid.Empty or repeated ids; for example parents [A, empty, A,
        // B] become [A, B].
        return new OutlinerHistoryModel
        {
            ObjectId = source.ObjectId,
            ParentIds = source.ParentIds.Where(id => id != Guid.Empty).Distinct().ToList(),
            ChildIds = source.ChildIds.Where(id => id != Guid.Empty).Distinct().ToList()
        };
    }
}
