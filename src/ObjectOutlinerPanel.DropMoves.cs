/*
 * Handles outliner drops that reorder group slices, move group slices or loose objects onto
 * layers, change which groups objects belong to, and check whether dragged layers may land at a
 * target. Drop handlers read the panel's snapshot and document model to rebuild the current order,
 * compute a new sequence, and then write it inside an undo record, either through the group order
 * store or through ModifyDocument with ApplyObjectLayerOrders. Object order on a layer comes from
 * GetOrderedObjectIds, and both moves and group changes start from that order. Every group
 * membership change passes through ChangeObjectGroupMemberships, which restores the earlier
 * selection after a change. Layer drop checks resolve a destination parent and reject cycles and
 * name clashes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using ObjectManager.Outliner;

namespace ObjectManager
{
  public sealed partial class ObjectOutlinerPanel : Panel, IPanel
  {
    /// <summary>
    /// Returns false without touching the document when any dependency is missing, the drag cannot
    /// be reordered here, or the drop leaves the order unchanged; otherwise it writes the new
    /// sibling sequence for the target's layer.
    /// </summary>
    private bool ReorderGroupSlices(
      RhinoDoc doc,
      IEnumerable<OutlinerNodeReference> sources,
      OutlinerDropTarget target)
    {
      if (doc == null
        || _documentModel == null
        || _snapshot == null
        || _groupOrderStore == null
        || target?.TargetNode == null
        || !CanReorderGroupSlices(sources, target.TargetNode))
      {
        return false;
      }

      var layerId = target.TargetNode.OwnerId;
      var parentId = _snapshot.GroupHierarchy.GetParentGroupId(target.TargetNode.Id);
      var currentOrders = _groupOrderStore.GetOrders(_documentSerialNumber);
      // Siblings are the groups with a slice on the same layer and under the same parent group as
      // the target. Stored orders come first, then unordered groups by native index: A (index 0,
      // order 1), B (index 1, unordered) and C (index 2, order 0) give C, A, B.
      var layerGroups = _documentModel.Groups
        .Where(group => _snapshot.GroupSliceItems.ContainsKey(
          new OutlinerGroupSliceKey(group.Id, layerId)))
        .Where(group => _snapshot.GroupHierarchy.GetParentGroupId(group.Id) == parentId)
        .OrderBy(group => currentOrders.ContainsKey(
          new OutlinerGroupSliceKey(group.Id, layerId)) ? 0 : 1)
        .ThenBy(group => currentOrders.TryGetValue(
          new OutlinerGroupSliceKey(group.Id, layerId), out var order) ? order : int.MaxValue)
        .ThenBy(group => group.Index)
        .Select(group => group.Id)
        .ToList();
      // A null source list counts as empty, and repeated ids are dropped so a slice cannot be
      // moved twice.
      var draggedSourceIds = (sources ?? Enumerable.Empty<OutlinerNodeReference>())
        .Select(source => source.Id)
        .Distinct()
        .ToList();
      var reordered = GroupOrderPlanner.MoveBeforeOrAfter(
        layerGroups,
        draggedSourceIds,
        target.TargetNode.Id,
        target.Placement == OutlinerDropPlacement.After);
      // A drop that reproduces the current sequence returns false before any undo record is
      // opened.
      if (layerGroups.SequenceEqual(reordered))
      {
        return false;
      }

      // The finally block closes the undo record even if SetSequence throws; a serial of zero
      // means no record was opened, so there is nothing to end.
      var undoSerial = doc.BeginUndoRecord(OutlinerStrings.UndoReorderGroups);
      try
      {
        return _groupOrderStore.SetSequence(doc, layerId, reordered, registerUndo: true);
      }
      finally
      {
        if (undoSerial != 0)
        {
          doc.EndUndoRecord(undoSerial);
        }
      }
    }

    private bool MoveGroupSliceToLayer(
      RhinoDoc doc,
      OutlinerNodeReference source,
      Guid targetLayerId)
    {
      // Wraps a single slice so it follows the same checks and write path as a multi-slice move.
      return MoveGroupSlicesToLayer(doc, new[] { source }, targetLayerId);
    }

    private bool MoveGroupSlicesToLayer(
      RhinoDoc doc,
      IList<OutlinerNodeReference> sources,
      Guid targetLayerId)
    {
      // As in CanDropGroup, slices already on the target layer are ignored, and every other slice
      // must still have live members on its own layer.
      var memberIdsBySlice = sources
        .Where(source => source.OwnerId != targetLayerId)
        .Select(source => GetGroupSliceMemberIds(doc, source))
        .ToList();
      // Fails when the target layer is gone, every source already sits on it, or any remaining
      // slice has no members left.
      var targetLayer = doc.Layers.FindId(targetLayerId);
      if (targetLayer == null
        || memberIdsBySlice.Count == 0
        || memberIdsBySlice.Any(memberIds => memberIds.Count == 0))
      {
        return false;
      }

      return ModifyDocument(doc, OutlinerStrings.UndoMoveGroupToLayer, () =>
      {
        // The members go after the objects already on the target layer, slice by slice, each slice
        // keeping the order its members had on their own layer.
        var finalOrder = GetOrderedObjectIds(doc, targetLayer.Index);
        // Each slice's layer is read from its first member, and intersecting that layer's order
        // with the member ids keeps the members in their old layer order; Distinct drops objects
        // that belong to more than one moved slice.
        finalOrder.AddRange(memberIdsBySlice
          .SelectMany(memberIds => GetOrderedObjectIds(doc, doc.Objects.FindId(memberIds[0]).Attributes.LayerIndex)
            .Intersect(memberIds))
          .Distinct()
          .ToList());
        return ApplyObjectLayerOrders(doc, new Dictionary<int, List<Guid>>
        {
          [targetLayer.Index] = finalOrder
        });
      });
    }

    private IList<Guid> GetGroupAncestorIds(Guid groupId)
    {
      // Walks from the immediate parent up to the root, so for C inside B inside A the result is
      // B, A. The visited set ends the walk on a cycle, and a missing snapshot gives an empty
      // list.
      var ancestorIds = new List<Guid>();
      var ancestorId = _snapshot?.GroupHierarchy.GetParentGroupId(groupId) ?? Guid.Empty;
      var visited = new HashSet<Guid>();
      while (ancestorId != Guid.Empty && visited.Add(ancestorId))
      {
        ancestorIds.Add(ancestorId);
        ancestorId = _snapshot?.GroupHierarchy.GetParentGroupId(ancestorId) ?? Guid.Empty;
      }

      return ancestorIds;
    }
    private Guid GetPresentationGroupId(Guid objectId)
    {
      // Returns Guid.Empty when there is no snapshot or the hierarchy reports no container.
      return _snapshot?.GroupHierarchy.GetCanonicalContainerId(objectId) ?? Guid.Empty;
    }

    private bool MoveDraggedObjects(RhinoDoc doc, OutlinerDropTarget target)
    {
      // A group slice target means joining or rising within groups; any other target means a move
      // or reorder on a layer.
      if (target.TargetNode.Kind == OutlinerNodeKind.GroupSlice)
      {
        return MoveDraggedObjectsToGroup(doc, target.TargetNode);
      }

      var isLayerTarget = target.TargetNode.Kind == OutlinerNodeKind.Layer;
      // When the target is an object, the destination is that object's own layer.
      var targetLayer = isLayerTarget
        ? doc.Layers.FindId(target.TargetNode.Id)
        : doc.Layers[doc.Objects.FindId(target.TargetNode.Id).Attributes.LayerIndex];
      // Objects dropped onto the layer they already sit on leave their innermost group, as a group
      // slice dropped onto its own layer leaves its parent group.
      if (isLayerTarget
        && _draggedNodeIds.All(id => doc.Objects.FindId(id).Attributes.LayerIndex == targetLayer.Index))
      {
        return RemoveDraggedObjectsFromImmediateGroups(doc);
      }

      // The dragged objects keep their relative order: those on the target layer in its order, then
      // the rest in drag order. Over a layer they go after its objects; Before or After an object
      // they go next to it, which keeps them in its presentation group.
      var layerOrder = GetOrderedObjectIds(doc, targetLayer.Index);
      // With layer order a, b, c and a drag of x, c, a: the intersection gives a, c; appending the
      // drag and removing repeats gives a, c, x; what stays in place is b. Dropped over the layer
      // this yields b, a, c, x, and dropped Before b it yields a, c, x, b.
      var movingIds = layerOrder.Intersect(_draggedNodeIds).Concat(_draggedNodeIds).Distinct().ToList();
      var finalOrder = layerOrder.Except(movingIds).ToList();
      // The insertion index is looked up after the moving ids have been removed, so it refers to
      // the target's position among the objects that stay.
      finalOrder.InsertRange(
        isLayerTarget
          ? finalOrder.Count
          : finalOrder.IndexOf(target.TargetNode.Id) + (target.Placement == OutlinerDropPlacement.After ? 1 : 0),
        movingIds);
      return ModifyDocument(doc, OutlinerStrings.UndoMoveOrReorderObjects, () => ApplyObjectLayerOrders(
        doc,
        new Dictionary<int, List<Guid>> { [targetLayer.Index] = finalOrder }));
    }

    private bool MoveDraggedObjectsToGroup(RhinoDoc doc, OutlinerNodeReference groupNode)
    {
      if (_draggedNodeIds == null)
      {
        return false;
      }

      // The slice's expanded state is saved before the change so that the refresh that follows
      // keeps it as it was.
      PreserveGroupSliceExpansion(groupNode);
      var targetGroup = doc.Groups.FindIndex(groupNode.NativeIndex);
      // The native index may now point to another or a deleted group, so the stored id must still
      // match.
      if (targetGroup == null
        || targetGroup.IsDeleted
        || targetGroup.Id != groupNode.Id)
      {
        return false;
      }

      var groupIndicesByObjectId = new Dictionary<Guid, IList<int>>();
      var joiningIds = new List<Guid>();
      // Deleted, reference and unavailable objects are skipped without failing the whole drop.
      foreach (var id in _draggedNodeIds.Distinct())
      {
        var item = doc.Objects.FindId(id);
        if (item == null
          || item.IsDeleted
          || item.IsReference
          || IsObjectUnavailable(doc, item))
        {
          continue;
        }

        var rhinoMemberships = item.Attributes.GetGroupList() ?? Array.Empty<int>();
        var presentationPath = _snapshot?.GroupHierarchy.GetCanonicalGroupPath(id)
          ?? Array.Empty<Guid>();
        var pathIndex = presentationPath.IndexOf(groupNode.Id);
        // If the target group is not on the object's presentation path, or is its innermost group,
        // the object joins the target unless it already belongs to it.
        if (pathIndex < 0 || pathIndex == presentationPath.Count - 1)
        {
          if (!rhinoMemberships.Contains(groupNode.NativeIndex))
          {
            joiningIds.Add(id);
          }
          continue;
        }

        // Here the target is an outer group of the object, so the object leaves every group nested
        // below the target on its path. For the path A, B, C dropped on A, it leaves B and C.
        var nestedGroupIndices = presentationPath
          .Skip(pathIndex + 1)
          .Select(FindGroupModel)
          .Where(candidate => candidate != null)
          .Select(candidate => candidate.Index)
          .Distinct()
          .ToList();
        if (nestedGroupIndices.Count > 0)
        {
          groupIndicesByObjectId[id] = nestedGroupIndices;
        }
      }
      // Returns false when no object would join or leave a group.
      if (joiningIds.Count == 0 && groupIndicesByObjectId.Count == 0)
      {
        return false;
      }

      return ChangeObjectGroupMemberships(
        doc,
        groupIndicesByObjectId,
        new List<int> { groupNode.NativeIndex },
        joiningIds,
        OutlinerStrings.UndoMoveObjectsToGroup);
    }

    private void PreserveGroupSliceExpansion(OutlinerNodeReference groupNode)
    {
      // Does nothing for nodes that are not group slices, for slices with an empty group or layer
      // id, or when there is no snapshot.
      if (groupNode == null
        || groupNode.Kind != OutlinerNodeKind.GroupSlice
        || groupNode.Id == Guid.Empty
        || groupNode.OwnerId == Guid.Empty
        || _snapshot == null)
      {
        return;
      }

      var key = new OutlinerGroupSliceKey(groupNode.Id, groupNode.OwnerId);
      if (_snapshot.GroupSliceItems.TryGetValue(
        key,
        out var item))
      {
        _groupExpansionState[key] = item.Expanded;
      }
    }
    /// <summary>
    /// Each dragged object leaves only its presentation container group; objects that have no
    /// container are left alone.
    /// </summary>
    private bool RemoveDraggedObjectsFromImmediateGroups(RhinoDoc doc)
    {
      var groupIndicesByObjectId = new Dictionary<Guid, IList<int>>();
      foreach (var id in _draggedNodeIds.Distinct())
      {
        var containerId = GetPresentationGroupId(id);
        var group = _documentModel?.Groups.FirstOrDefault(candidate => candidate.Id == containerId);
        if (group != null)
        {
          groupIndicesByObjectId[id] = new List<int> { group.Index };
        }
      }

      return RemoveObjectsFromGroups(
        doc,
        groupIndicesByObjectId,
        OutlinerStrings.UndoRemoveObjectsFromGroup);
    }

    /// <summary>
    /// Passes empty addition lists, so only the removals take effect.
    /// </summary>
    private bool RemoveObjectsFromGroups(
      RhinoDoc doc,
      IDictionary<Guid, IList<int>> removals,
      string undoDescription)
    {
      return ChangeObjectGroupMemberships(
        doc,
        removals,
        Array.Empty<int>(),
        Array.Empty<Guid>(),
        undoDescription);
    }
    private bool ChangeObjectGroupMemberships(
      RhinoDoc doc,
      IDictionary<Guid, IList<int>> removals,
      IList<int> addToGroupIndices,
      IList<Guid> additions,
      string undoDescription)
    {
      // Returns false when there are no removals and no complete addition request, which needs
      // both group indices and object ids.
      if ((removals == null || removals.Count == 0)
        && (addToGroupIndices == null || addToGroupIndices.Count == 0
          || additions == null || additions.Count == 0))
        return false;
      // The ids of the current selection are captured so the selection can be restored after the
      // group change, and only if something changed.
      var selectedBefore = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
        .Select(item => item.Id).ToList();
      var changed = ModifyDocument(doc, undoDescription, () =>
      {
        var modified = false;
        // Additions run before removals, and each target group index is applied once.
        if (addToGroupIndices != null && additions != null && additions.Count > 0)
        {
          foreach (var groupIndex in addToGroupIndices.Distinct())
          {
            modified |= doc.Groups.AddToGroup(groupIndex, additions.Distinct());
          }
        }
        if (removals != null)
        {
          foreach (var entry in removals)
          {
            var rhinoObject = doc.Objects.FindId(entry.Key);
            // Missing and reference objects keep their groups.
            if (rhinoObject == null || rhinoObject.IsReference)
            {
              continue;
            }

            // The attributes are copied, their group indices removed, and the copy written back
            // quietly; repeated indices are applied once.
            var attributes = rhinoObject.Attributes.Duplicate();
            foreach (var index in entry.Value.Distinct())
            {
              attributes.RemoveFromGroup(index);
            }
            modified |= doc.Objects.ModifyAttributes(entry.Key, attributes, quiet: true);
          }
        }
        return modified;
      }, queueFullRefresh: false);
      if (changed) RestoreSelectableDocumentSelection(doc, selectedBefore);
      return changed;
    }
    private static List<Guid> GetOrderedObjectIds(RhinoDoc doc, int layerIndex)
    {
      // An out-of-range layer index gives an empty list instead of throwing.
      var layer = layerIndex >= 0 && layerIndex < doc.Layers.Count
        ? doc.Layers[layerIndex]
        : null;
      if (layer is null)
      {
        return new List<Guid>();
      }

      // Deleted objects are left out. Objects with a stored order come first in that order, then
      // unordered objects by runtime serial number: orders 2 and 0 plus two unordered objects with
      // serials 9 and 5 give the order-0 object, the order-2 object, serial 5, then serial 9.
      return (doc.Objects.FindByLayer(layer) ?? Array.Empty<RhinoObject>())
        .Where(item => item is not null && !item.IsDeleted)
        .Select(item => new
        {
          Item = item,
          Order = ObjectOrderStore.TryGetOrder(item, out var order) ? order : (int?)null
        })
        .OrderBy(item => item.Order.HasValue ? 0 : 1)
        .ThenBy(item => item.Order ?? int.MaxValue)
        .ThenBy(item => item.Item.RuntimeSerialNumber)
        .Select(item => item.Item.Id)
        .ToList();
    }
    /// <summary>
    /// Keeps only the dragged layers that have no dragged ancestor layer.
    /// </summary>
    private static List<Guid> NormalizeDraggedLayerIds(
      RhinoDoc doc,
      IEnumerable<Guid> layerIds)
    {
      // Repeated ids are removed with the first occurrence kept, and ids with no layer are
      // dropped.
      var ids = layerIds.Distinct().ToList();
      var draggedIds = new HashSet<Guid>(ids);
      return ids.Where(layerId =>
      {
        var layer = doc.Layers.FindId(layerId);
        if (layer == null)
        {
          return false;
        }
        var ancestorId = layer.ParentLayerId;
        var visited = new HashSet<Guid>();
        // The visited set stops the walk on a cycle, and a missing ancestor ends the walk with the
        // layer kept.
        while (ancestorId != Guid.Empty && visited.Add(ancestorId))
        {
          if (draggedIds.Contains(ancestorId))
            return false;
          var ancestor = doc.Layers.FindId(ancestorId);
          if (ancestor == null)
            break;
          ancestorId = ancestor.ParentLayerId;
        }
        return true;
      }).ToList();
    }

    private bool CanDropLayers(RhinoDoc doc, OutlinerDropTarget target)
    {
      // The destination must resolve first, giving the new parent and, for Before or After, the
      // sibling layer the drop is placed next to.
      if (doc == null || _draggedNodeIds == null || _draggedNodeIds.Count == 0
        || !TryGetLayerDropDestination(doc, target, out var parentId, out var relativeLayerId))
      {
        return false;
      }

      var movingIds = new HashSet<Guid>(_draggedNodeIds);
      // A layer cannot be placed next to a layer that is itself being moved.
      if (relativeLayerId != Guid.Empty && movingIds.Contains(relativeLayerId))
      {
        return false;
      }

      Layer parent = null;
      if (parentId != Guid.Empty)
      {
        parent = doc.Layers.FindId(parentId);
        if (parent == null || parent.IsDeleted || parent.IsReference)
        {
          return false;
        }
      }

      var draggedLayers = new List<Layer>();
      foreach (var id in _draggedNodeIds)
      {
        var layer = doc.Layers.FindId(id);
        if (layer == null || layer.IsDeleted || layer.IsReference)
        {
          return false;
        }
        // Rejects a new parent that is a dragged layer or lies beneath one, which would make a
        // layer its own ancestor.
        if (IsLayerDescendantOf(doc, parentId, id))
        {
          return false;
        }
        draggedLayers.Add(layer);
      }

      // Layer names are compared ignoring case, so two dragged layers named Walls and walls cannot
      // share a parent.
      var movingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      if (draggedLayers.Any(layer => !movingNames.Add(layer.Name)))
      {
        return false;
      }

      // Names already in use are those of the parent's other child layers that are not being
      // moved.
      var occupiedNames = new HashSet<string>(
        GetSortedActiveLayers(doc)
          .Where(layer => layer.ParentLayerId == parentId
            && !movingIds.Contains(layer.Id))
          .Select(layer => layer.Name),
        StringComparer.OrdinalIgnoreCase);
      return draggedLayers.All(layer => !occupiedNames.Contains(layer.Name));
    }

    private static bool TryGetLayerDropDestination(
      RhinoDoc doc,
      OutlinerDropTarget target,
      out Guid parentId,
      out Guid relativeLayerId)
    {
      // Both outputs stay empty unless a rule below sets them, and an empty parent means the root.
      parentId = Guid.Empty;
      relativeLayerId = Guid.Empty;
      if (target == null)
      {
        return false;
      }
      if (target.TargetNode == null)
      {
        // With no target node only Append is accepted, which places the layers at the root.
        return target.Placement == OutlinerDropPlacement.Append;
      }
      if (target.TargetNode.Kind != OutlinerNodeKind.Layer)
      {
        return false;
      }

      var targetLayer = doc.Layers.FindId(target.TargetNode.Id);
      if (targetLayer == null || targetLayer.IsDeleted || targetLayer.IsReference)
      {
        return false;
      }
      // Over makes the target the new parent; Before and After make the layers its siblings, and
      // any other placement is rejected.
      if (target.Placement == OutlinerDropPlacement.Over)
      {
        parentId = targetLayer.Id;
        return true;
      }
      if (target.Placement != OutlinerDropPlacement.Before
        && target.Placement != OutlinerDropPlacement.After)
      {
        return false;
      }

      parentId = targetLayer.ParentLayerId;
      relativeLayerId = targetLayer.Id;
      return true;
    }

    private static bool IsLayerDescendantOf(RhinoDoc doc, Guid candidateId, Guid ancestorId)
    {
      // Walks up from the candidate and returns true when the candidate or any of its ancestors is
      // the given layer, so a layer counts as its own descendant. An empty candidate, a missing
      // layer or a cycle returns false.
      var currentId = candidateId;
      var visited = new HashSet<Guid>();
      while (currentId != Guid.Empty && visited.Add(currentId))
      {
        if (currentId == ancestorId)
        {
          return true;
        }
        var current = doc.Layers.FindId(currentId);
        if (current == null)
        {
          break;
        }
        currentId = current.ParentLayerId;
      }
      return false;
    }
  }
}
