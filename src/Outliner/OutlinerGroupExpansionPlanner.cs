/*
 * Builds an expansion plan from group slices, each a group and layer pair. It finds the valid
 * targets, the available slices that are direct child groups of a target, and the history objects
 * whose canonical container is a target group on their own layer. The result is only these three
 * sets; nothing is expanded here.
 */
namespace ObjectManager.Outliner;

internal sealed class OutlinerGroupExpansionPlan
{
    public ISet<OutlinerGroupSliceKey> TargetSlices { get; } = new HashSet<OutlinerGroupSliceKey>();

    public ISet<OutlinerGroupSliceKey> GroupSlices { get; } = new HashSet<OutlinerGroupSliceKey>();

    public ISet<Guid> HistoryObjectIds { get; } = new HashSet<Guid>();
}

internal static class OutlinerGroupExpansionPlanner
{
    public static OutlinerGroupExpansionPlan Create(
        OutlinerDocumentModel? model,
        IEnumerable<OutlinerGroupSliceKey>? targetGroupSlices,
        IEnumerable<OutlinerGroupSliceKey>? availableGroupSlices,
        IEnumerable<Guid>? knownHistoryObjectIds)
    {
        var plan = new OutlinerGroupExpansionPlan();
        if (model is null)
            return plan;

        var availableSlices = new HashSet<OutlinerGroupSliceKey>(availableGroupSlices ?? Enumerable.Empty<OutlinerGroupSliceKey>());
        // A target survives only if its group and layer exist in the model and the slice is also
        // available. With none left, the plan stays empty.
        plan.TargetSlices.UnionWith((targetGroupSlices ?? Enumerable.Empty<OutlinerGroupSliceKey>())
            .Where(slice =>
                model.GroupsById.ContainsKey(slice.GroupId) &&
                model.LayersById.ContainsKey(slice.LayerId) &&
                availableSlices.Contains(slice)));

        if (plan.TargetSlices.Count == 0)
            return plan;

        foreach (var slice in availableSlices)
        {
            // Only direct children are added: a slice joins when its parent group on the same
            // layer is a target, and grandchildren are left out.
            var parentGroupId = model.GroupHierarchy.GetParentGroupId(slice.GroupId);
            if (parentGroupId != Guid.Empty &&
                plan.TargetSlices.Contains(new OutlinerGroupSliceKey(parentGroupId, slice.LayerId)))
            {
                plan.GroupSlices.Add(slice);
            }
        }

        foreach (var objectId in (knownHistoryObjectIds ?? Enumerable.Empty<Guid>()).Distinct())
        {
            if (!model.ObjectsById.TryGetValue(objectId, out var item))
                continue;

            // An object is matched by its canonical container, so one sitting in a nested child
            // group of a target is not listed.
            var parentGroupId = model.GroupHierarchy.GetCanonicalContainerId(objectId);
            if (parentGroupId != Guid.Empty &&
                plan.TargetSlices.Contains(new OutlinerGroupSliceKey(parentGroupId, item.LayerId)))
            {
                plan.HistoryObjectIds.Add(objectId);
            }
        }

        return plan;
    }
}
