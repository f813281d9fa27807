/*
 * Works out what one expansion of the given layers reveals: their direct child layers, the
 * top-level group slices on them, and History objects on them that sit outside any group
 * container. OutlinerLayerHierarchy separately collects a whole layer subtree. Both skip ids that
 * the model does not know.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner;

internal sealed class OutlinerLayerExpansionPlan
{
  public ISet<Guid> LayerIds { get; } = new HashSet<Guid>();
  public ISet<OutlinerGroupSliceKey> GroupSlices { get; } = new HashSet<OutlinerGroupSliceKey>();
  public ISet<Guid> HistoryObjectIds { get; } = new HashSet<Guid>();
}

/// <summary>
/// Plans exactly one layer of derived content. It never walks below direct
/// child layers and deliberately excludes nested group slices and all
/// objects held in a canonical group container.
/// </summary>
internal static class OutlinerLayerExpansionPlanner
{
  public static OutlinerLayerExpansionPlan Create(
    OutlinerDocumentModel? model,
    IEnumerable<Guid> targetLayerIds,
    IEnumerable<OutlinerGroupSliceKey> availableGroupSlices,
    IEnumerable<Guid> knownHistoryObjectIds)
  {
    var plan = new OutlinerLayerExpansionPlan();
    if (model is null)
    {
      return plan;
    }

    // Layer ids unknown to the model are dropped; if none remain, the plan is returned empty.
    var targets = new HashSet<Guid>((targetLayerIds ?? Enumerable.Empty<Guid>())
      .Where(model.LayersById.ContainsKey));
    if (targets.Count == 0)
    {
      return plan;
    }

    foreach (var layerId in targets)
    {
      if (model.ChildLayerIdsByParentId.TryGetValue(layerId, out var children))
      {
        plan.LayerIds.UnionWith(children);
      }
    }

    var availableSlices = new HashSet<OutlinerGroupSliceKey>(availableGroupSlices ?? Enumerable.Empty<OutlinerGroupSliceKey>());
    // A slice is kept when its group has no parent, or the parent has no slice on the same layer.
    // Example: group G under parent P, both with slices on layer L, keeps only P's slice.
    foreach (var slice in availableSlices.Where(item => targets.Contains(item.LayerId)))
    {
      var parentGroupId = model.GroupHierarchy.GetParentGroupId(slice.GroupId);
      if (parentGroupId == Guid.Empty
        || !availableSlices.Contains(new OutlinerGroupSliceKey(parentGroupId, slice.LayerId)))
      {
        plan.GroupSlices.Add(slice);
      }
    }

    foreach (var objectId in (knownHistoryObjectIds ?? Enumerable.Empty<Guid>())
      .Distinct())
    {
      if (!model.ObjectsById.TryGetValue(objectId, out var item)
        || !targets.Contains(item.LayerId))
      {
        continue;
      }

      // Only History objects outside any canonical group container are
      // planned; a container's objects are left to its group's expansion.
      if (model.GroupHierarchy.GetCanonicalContainerId(objectId) == Guid.Empty)
      {
        plan.HistoryObjectIds.Add(objectId);
      }
    }

    return plan;
  }
}

internal static class OutlinerLayerHierarchy
{
  public static ISet<Guid> GetSubtreeIds(OutlinerDocumentModel? model, IEnumerable<Guid> rootLayerIds)
  {
    var result = new HashSet<Guid>();
    if (model is null)
    {
      return result;
    }

    // Depth-first walk with a stack. When result.Add returns false, the layer was already visited,
    // which stops repeats and cycles. Children are pushed unchecked and filtered when popped.
    var stack = new Stack<Guid>((rootLayerIds ?? Enumerable.Empty<Guid>()).Distinct());
    while (stack.Count > 0)
    {
      var layerId = stack.Pop();
      if (!model.LayersById.ContainsKey(layerId) || !result.Add(layerId))
      {
        continue;
      }

      if (model.ChildLayerIdsByParentId.TryGetValue(layerId, out var children))
      {
        foreach (var childId in children)
        {
          stack.Push(childId);
        }
      }
    }

    return result;
  }
}
