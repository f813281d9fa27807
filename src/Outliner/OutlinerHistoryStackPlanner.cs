/*
 * Decides which history input objects can be stacked under the result object built from them, and
 * wraps that input-to-result map in a plan that answers lookups in both directions. The planner
 * first merges every parent and child link into one parent-to-children map. Then, for each history
 * entry whose result object is in the model, it checks each parent with CanStack. Accepted pairs
 * go into the map, which CanStack also reads to reject inputs that are already mapped and to
 * prevent loops.
 */
namespace ObjectManager.Outliner;

internal sealed class OutlinerHistoryStackPlan
{
    private readonly IDictionary<Guid, Guid> _resultByInputId;
    private readonly IDictionary<Guid, IList<Guid>> _inputsByResultId;

    public OutlinerHistoryStackPlan(IDictionary<Guid, Guid> resultByInputId)
    {
        // The map is copied, so later changes to the caller's dictionary do not alter the plan. A
        // null argument gives an empty plan.
        _resultByInputId = new Dictionary<Guid, Guid>(resultByInputId ?? new Dictionary<Guid, Guid>());
        // Inverts the map by grouping on the result, so {A→R, B→R, C→S} gives R→[A, B] and S→[C].
        _inputsByResultId = _resultByInputId
            .GroupBy(entry => entry.Value)
            .ToDictionary(
                group => group.Key,
                group => (IList<Guid>)group.Select(entry => entry.Key).ToList());
    }

    public bool TryGetResult(Guid inputId, out Guid resultId)
    {
        return _resultByInputId.TryGetValue(inputId, out resultId);
    }

    public IList<Guid> GetInputs(Guid resultId)
    {
        return _inputsByResultId.TryGetValue(resultId, out var inputIds)
            ? inputIds
            : Array.Empty<Guid>();
    }
}

internal static class OutlinerHistoryStackPlanner
{
    public static OutlinerHistoryStackPlan Create(OutlinerDocumentModel model)
    {
        var resultByInputId = new Dictionary<Guid, Guid>();
        if (model == null || model.HistoryByObjectId.Count == 0)
            return new OutlinerHistoryStackPlan(resultByInputId);

        var childrenByParentId = BuildChildrenByParentId(model);
        // The order of these values decides which result claims an input first, because CanStack
        // refuses an input that is already mapped.
        foreach (var history in model.HistoryByObjectId.Values.Where(item => item != null && item.ObjectId != Guid.Empty))
        {
            if (!model.ObjectsById.TryGetValue(history.ObjectId, out var result))
                continue;
            foreach (var inputId in history.ParentIds.Where(id => id != Guid.Empty).Distinct())
            {
                if (CanStack(model, inputId, result, childrenByParentId, resultByInputId))
                    resultByInputId[inputId] = result.Id;
            }
        }
        return new OutlinerHistoryStackPlan(resultByInputId);
    }

    /// <summary>
    /// Links recorded only on the parent's side or only on the child's side both count. The sets
    /// drop duplicates, so a link recorded on both sides is counted once.
    /// </summary>
    private static IDictionary<Guid, ISet<Guid>> BuildChildrenByParentId(
        OutlinerDocumentModel model)
    {
        var children = new Dictionary<Guid, ISet<Guid>>();
        foreach (var history in model.HistoryByObjectId.Values.Where(item => item != null && item.ObjectId != Guid.Empty))
        {
            foreach (var parentId in history.ParentIds.Where(id => id != Guid.Empty))
                AddChild(children, parentId, history.ObjectId);
            foreach (var childId in history.ChildIds.Where(id => id != Guid.Empty))
                AddChild(children, history.ObjectId, childId);
        }
        return children;
    }

    private static void AddChild(
        IDictionary<Guid, ISet<Guid>> children,
        Guid parentId,
        Guid childId)
    {
        if (!children.TryGetValue(parentId, out var childIds))
        {
            childIds = new HashSet<Guid>();
            children[parentId] = childIds;
        }

        childIds.Add(childId);
    }

    private static bool CanStack(
        OutlinerDocumentModel model,
        Guid inputId,
        OutlinerObjectModel result,
        IDictionary<Guid, ISet<Guid>> childrenByParentId,
        IDictionary<Guid, Guid> resultByInputId)
    {
        // An input qualifies only if it is not the result itself and is not already mapped. It
        // must also exist in the model, not be a favorite, and share the result's layer and
        // canonical group container. Finally, its one and only known child must be this result.
        if (inputId == result.Id || resultByInputId.ContainsKey(inputId) ||
            !model.ObjectsById.TryGetValue(inputId, out var input) ||
            input.IsFavorite || input.LayerId != result.LayerId ||
            model.GroupHierarchy.GetCanonicalContainerId(input.Id) !=
                model.GroupHierarchy.GetCanonicalContainerId(result.Id) ||
            !childrenByParentId.TryGetValue(inputId, out var inputChildren) ||
            inputChildren.Count != 1 || !inputChildren.Contains(result.Id))
        {
            return false;
        }

        // Follows the already-accepted input-to-result links from the result. If the walk reaches
        // the input, the new link would form a loop. For example, with R→A accepted, adding A→R
        // walks R to A and is refused. The visited set stops the walk on any loop already present.
        var nextId = result.Id;
        var visited = new HashSet<Guid>();
        while (nextId != Guid.Empty && visited.Add(nextId))
        {
            if (nextId == inputId)
                return false;
            nextId = resultByInputId.TryGetValue(nextId, out var resultId) ? resultId : Guid.Empty;
        }
        return true;
    }
}
