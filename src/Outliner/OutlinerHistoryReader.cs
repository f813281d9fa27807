/*
 * Reads one object's history parents and children into a model with empty and repeated IDs
 * removed. It returns false only for invalid arguments or a missing or deleted object. When the
 * document has no history records, or the object has no relations, it returns true with a null
 * history. queryCount reports how many history queries were made, either 0 or 2.
 */
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Outliner;

internal static class OutlinerHistoryReader
{
    public static bool TryRead(
        RhinoDoc doc,
        Guid objectId,
        out OutlinerHistoryModel? history,
        out int queryCount)
    {
        history = null;
        queryCount = 0;
        if (doc == null || objectId == Guid.Empty)
            return false;
        // Returns success with no model and zero queries, which callers can tell apart from a
        // failed lookup.
        if (doc.Objects.HistoryRecordCount <= 0)
            return true;

        var rhinoObject = doc.Objects.FindId(objectId);
        if (rhinoObject == null || rhinoObject.IsDeleted)
            return false;

        var parentIds = DistinctIds(rhinoObject.HistoryParents());
        var childIds = DistinctIds(rhinoObject.HistoryChildren());
        queryCount = 2;
        if (parentIds.Count == 0 && childIds.Count == 0)
            return true;

        history = new OutlinerHistoryModel
        {
            ObjectId = objectId,
            ParentIds = parentIds,
            ChildIds = childIds
        };
        return true;
    }

    private static IList<Guid> DistinctIds(IEnumerable<Guid>? ids)
    {
        if (ids == null)
            return new List<Guid>();

        var seen = new HashSet<Guid>();
        // Keeps the first occurrence in order, so [A, B, A, empty] becomes [A, B].
        return ids
            .Where(id => id != Guid.Empty && seen.Add(id))
            .ToList();
    }
}
