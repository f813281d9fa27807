/*
 * Walks breadth-first from the given result IDs back through recorded history parents. It returns
 * each reachable ancestor once, in the order found. IDs without a history entry end their branch.
 */
namespace ObjectManager.Outliner;

internal static class OutlinerHistoryTraversal
{
    public static IList<Guid> GetKnownInputs(
        IDictionary<Guid, OutlinerHistoryModel>? historyByObjectId,
        IEnumerable<Guid>? resultIds)
    {
        var queue = new Queue<Guid>(resultIds?.Where(id => id != Guid.Empty).Distinct() ?? Enumerable.Empty<Guid>());
        // The starting IDs are marked visited up front, so they never appear in the output, even
        // when one is an ancestor of another.
        var visited = new HashSet<Guid>(queue);
        var inputs = new List<Guid>();
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (historyByObjectId == null ||
                !historyByObjectId.TryGetValue(id, out var history) || history == null)
            {
                continue;
            }
            foreach (var parentId in history.ParentIds.Where(value => value != Guid.Empty))
            {
                if (!visited.Add(parentId))
                    continue;
                inputs.Add(parentId);
                queue.Enqueue(parentId);
            }
        }
        return inputs;
    }
}
