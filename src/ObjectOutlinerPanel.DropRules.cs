/*
 * Works out where a drag in the outliner tree may land, whether that drop is allowed, and how a
 * dropped group slice is applied. GetDropTarget reads the shared drag state (_draggedNodeKind,
 * _draggedNodeIds) and the grid's drag info to build an OutlinerDropTarget, narrowing the grid
 * indicator to over or insert. UpdateDragHover takes that target and expands a collapsed layer
 * after a hover delay. CanDrop sends the target to object, layer or group checks, which consult
 * the document, _documentModel and _snapshot's group hierarchy. MoveDraggedGroup then reorders
 * slices, moves them to a layer, nests one into another group, or removes its members from a
 * parent group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using ObjectManager.Outliner;
using Rhino.UI;

namespace ObjectManager
{
  public sealed partial class ObjectOutlinerPanel : Panel, IPanel
  {
    /// <summary>
    /// True only for a group slice whose Rhino group still exists at NativeIndex with the same id,
    /// which has a model entry, and which has at least one member on its layer; every such member
    /// must be present, not deleted and not a reference object.
    /// </summary>
    private bool IsEditableGroupSlice(RhinoDoc doc, OutlinerNodeReference node)
    {
      if (node == null || node.Kind != OutlinerNodeKind.GroupSlice || _documentModel == null)
      {
        return false;
      }

      // The group is found by native index and then its Id is compared, so an index that now holds
      // a different group is rejected.
      var group = doc.Groups.FindIndex(node.NativeIndex);
      var groupModel = _documentModel.Groups.FirstOrDefault(item => item.Id == node.Id);
      if (group is null || group.IsDeleted || group.Id != node.Id || groupModel == null)
      {
        return false;
      }

      var memberIds = GetGroupSliceMemberIds(doc, node);
      return memberIds.Count > 0 && memberIds.All(id =>
      {
        var member = doc.Objects.FindId(id);
        return member != null && !member.IsDeleted && !member.IsReference;
      });
    }

    /// <summary>
    /// Returns the model's member ids that still resolve to live objects on the layer whose id is
    /// the slice's OwnerId, without duplicates. For example, members [A on L1, B on L2, A] with
    /// owner L1 give [A]. Invalid input gives an empty list, never null, so callers can test Count.
    /// </summary>
    private IList<Guid> GetGroupSliceMemberIds(RhinoDoc doc, OutlinerNodeReference node)
    {
      if (doc is null || node == null || node.Kind != OutlinerNodeKind.GroupSlice || _documentModel == null)
      {
        return new List<Guid>();
      }

      var groupModel = _documentModel.Groups.FirstOrDefault(item => item.Id == node.Id);
      if (groupModel == null)
      {
        return new List<Guid>();
      }

      return groupModel.MemberIds
        .Where(id =>
        {
          var member = doc.Objects.FindId(id);
          if (member == null || member.IsDeleted)
          {
            return false;
          }

          var layer = doc.Layers[member.Attributes.LayerIndex];
          return layer != null && layer.Id == node.OwnerId;
        })
        .Distinct()
        .ToList();
    }

    /// <summary>
    /// An object counts as unavailable when it is hidden or locked itself, or when any layer on its
    /// parent chain is invisible or locked. A layer index outside the table gives a null layer, so
    /// only the object's own flags decide.
    /// </summary>
    private static bool IsObjectUnavailable(RhinoDoc doc, Rhino.DocObjects.RhinoObject rhinoObject)
    {
      if (rhinoObject.IsHidden || rhinoObject.IsLocked)
      {
        return true;
      }

      var layerIndex = rhinoObject.Attributes.LayerIndex;
      var layer = layerIndex >= 0 && layerIndex < doc.Layers.Count ? doc.Layers[layerIndex] : null;
      // If a parent chain returns to a layer it has already seen, visited.Add fails and the walk
      // stops with false instead of looping forever.
      var visited = new HashSet<Guid>();

      while (layer != null && visited.Add(layer.Id))
      {
        if (!layer.IsVisible || layer.IsLocked)
        {
          return true;
        }

        layer = layer.ParentLayerId == Guid.Empty ? null : doc.Layers.FindId(layer.ParentLayerId);
      }

      return false;
    }

    /// <summary>
    /// Returns null whenever no drop is possible, and otherwise a target whose placement depends on
    /// the dragged kind and the kind of row under the pointer.
    /// </summary>
    private OutlinerDropTarget GetDropTarget(DragEventArgs e, RhinoDoc doc)
    {
      if (doc is null || !_draggedNodeKind.HasValue || _draggedNodeIds == null || _draggedNodeIds.Count == 0)
      {
        return null;
      }

      var dataType = _draggedNodeKind switch
      {
        OutlinerNodeKind.Object => ObjectDragDataType,
        OutlinerNodeKind.Layer => LayerDragDataType,
        _ => GroupDragDataType
      };

      // A drag that starts in this tree is accepted whatever its data formats. A drag from
      // elsewhere must carry the format for the dragged kind, and every kind except Object and
      // Layer maps to the group format.
      if (!ReferenceEquals(e.Source, _tree) && !e.Data.Contains(dataType))
      {
        return null;
      }

      var dragInfo = _tree.GetDragInfo(e);
      if (dragInfo is null)
      {
        return null;
      }

      // No row under the pointer means the drop is into empty space or into the gap after a
      // parent's children.
      var targetNode = (dragInfo.Item as TreeGridItem)?.Tag as OutlinerNodeReference;
      if (targetNode == null)
      {
        var parentItem = dragInfo.Parent as TreeGridItem;
        // A gap inside a layer's children is retargeted onto that layer itself, so the drop reads
        // as moving into the layer.
        if (parentItem?.Tag is OutlinerNodeReference parentNode && parentNode.Kind == OutlinerNodeKind.Layer)
        {
          dragInfo.Item = parentItem;
          dragInfo.RestrictToOver();
          return new OutlinerDropTarget(parentNode, OutlinerDropPlacement.Over);
        }

        if (_draggedNodeKind == OutlinerNodeKind.Layer)
        {
          // For a layer drag into empty space, InsertIndex indexes the sorted top-level active
          // layers. With five roots, index 2 gives Before the third root, while 5 or -1 gives
          // Append with a null target.
          var layers = GetSortedActiveLayers(doc)
            .Where(layer => layer.ParentLayerId == Guid.Empty)
            .ToList();
          var layerIndex = dragInfo.InsertIndex;
          if (layerIndex >= 0 && layerIndex < layers.Count)
          {
            var layer = layers[layerIndex];
            return new OutlinerDropTarget(
              OutlinerNodeReference.ForLayer(layer.Id, layer.Index),
              OutlinerDropPlacement.Before);
          }

          return new OutlinerDropTarget(null, OutlinerDropPlacement.Append);
        }

        return null;
      }

      // Dragged objects go into layers and group slices only as Over. Next to another object they
      // are limited to insertion.
      if (_draggedNodeKind == OutlinerNodeKind.Object)
      {
        if (targetNode.Kind == OutlinerNodeKind.Layer)
        {
          dragInfo.RestrictToOver();
          return new OutlinerDropTarget(targetNode, OutlinerDropPlacement.Over);
        }

        if (targetNode.Kind == OutlinerNodeKind.GroupSlice)
        {
          dragInfo.RestrictToOver();
          return new OutlinerDropTarget(targetNode, OutlinerDropPlacement.Over);
        }

        if (targetNode.Kind != OutlinerNodeKind.Object)
        {
          return null;
        }

        dragInfo.RestrictToInsert();
        return new OutlinerDropTarget(targetNode, GetDropPlacement(dragInfo.Position));
      }

      // A dragged slice dropped on a layer is limited to Over. Dropped on another slice, Over
      // means nesting, and Before or After means reordering.
      if (_draggedNodeKind == OutlinerNodeKind.GroupSlice)
      {
        if (targetNode.Kind != OutlinerNodeKind.GroupSlice && targetNode.Kind != OutlinerNodeKind.Layer)
        {
          return null;
        }

        if (targetNode.Kind == OutlinerNodeKind.Layer || dragInfo.Position == GridDragPosition.Over)
        {
          dragInfo.RestrictToOver();
          return new OutlinerDropTarget(targetNode, OutlinerDropPlacement.Over);
        }

        dragInfo.RestrictToInsert();
        return new OutlinerDropTarget(targetNode, GetDropPlacement(dragInfo.Position));
      }

      // Dragged layers may land only on layers, with the placement taken straight from the grid
      // position.
      if (targetNode.Kind != OutlinerNodeKind.Layer)
      {
        return null;
      }

      return new OutlinerDropTarget(targetNode, GetDropPlacement(dragInfo.Position));
    }

    /// <summary>
    /// Expands a layer when a drag hovers over it with Over placement for 650 ms. The method has no
    /// timer of its own, so it relies on repeated drag-over calls to notice that the time has
    /// passed. Any other target clears the tracked layer.
    /// </summary>
    private void UpdateDragHover(OutlinerDropTarget target)
    {
      var hoveredLayerId = target is { Placement: OutlinerDropPlacement.Over, TargetNode.Kind: OutlinerNodeKind.Layer }
        ? target.TargetNode.Id
        : Guid.Empty;

      if (hoveredLayerId == Guid.Empty)
      {
        _dragHoverLayerId = Guid.Empty;
        _dragHoverStartedAt = DateTime.MinValue;
        return;
      }

      if (_dragHoverLayerId != hoveredLayerId)
      {
        _dragHoverLayerId = hoveredLayerId;
        _dragHoverStartedAt = DateTime.UtcNow;
        return;
      }

      // For example, the first call at t=0 records the start, a call at 400 ms returns, and a call
      // at 700 ms expands the layer.
      if (DateTime.UtcNow - _dragHoverStartedAt < TimeSpan.FromMilliseconds(650.0))
      {
        return;
      }

      if (_snapshot == null || !_snapshot.LayerItems.TryGetValue(hoveredLayerId, out var layerItem))
      {
        return;
      }

      if (layerItem.Expanded)
      {
        return;
      }

      layerItem.Expanded = true;
      InvalidateVisibleSelectionRows();

      // While a search is active the expansion is applied only to the tree item and is not
      // recorded in _layerExpansionState.
      if (!_viewState.HasSearch)
      {
        _layerExpansionState[hoveredLayerId] = true;
      }

      _tree.Invalidate();
    }

    /// <summary>
    /// Before and After map directly, and every other position, including Over, becomes Over.
    /// </summary>
    private static OutlinerDropPlacement GetDropPlacement(GridDragPosition position)
    {
      return position switch
      {
        GridDragPosition.Before => OutlinerDropPlacement.Before,
        GridDragPosition.After => OutlinerDropPlacement.After,
        _ => OutlinerDropPlacement.Over
      };
    }

    /// <summary>
    /// Every dragged kind other than Object or Layer, including GroupSlice, is checked by
    /// CanDropGroup.
    /// </summary>
    private bool CanDrop(RhinoDoc doc, OutlinerDropTarget target)
    {
      if (_draggedNodeKind is null)
      {
        return false;
      }

      if (_draggedNodeKind == OutlinerNodeKind.Object)
      {
        return CanDropObjects(doc, target);
      }

      if (_draggedNodeKind == OutlinerNodeKind.Layer)
      {
        return CanDropLayers(doc, target);
      }

      return CanDropGroup(doc, target);
    }

    private bool CanDropObjects(RhinoDoc doc, OutlinerDropTarget target)
    {
      if (doc is null || target?.TargetNode is null || _draggedNodeIds is null)
      {
        return false;
      }

      if (target.TargetNode.Kind != OutlinerNodeKind.Layer
        && target.TargetNode.Kind != OutlinerNodeKind.Object
        && target.TargetNode.Kind != OutlinerNodeKind.GroupSlice)
      {
        return false;
      }

      // One dragged object that is missing, deleted, a reference object, or unavailable through
      // its own flags or its layers blocks the whole drop.
      if (!_draggedNodeIds.All(objectId =>
      {
        var rhinoObject = doc.Objects.FindId(objectId);
        return rhinoObject != null && !rhinoObject.IsDeleted && !rhinoObject.IsReference && !IsObjectUnavailable(doc, rhinoObject);
      }))
      {
        return false;
      }

      if (target.TargetNode.Kind == OutlinerNodeKind.GroupSlice)
      {
        if (target.Placement != OutlinerDropPlacement.Over)
        {
          return false;
        }

        var targetGroup = doc.Groups.FindIndex(target.TargetNode.NativeIndex);
        if (targetGroup is null || targetGroup.IsDeleted || targetGroup.Id != target.TargetNode.Id)
        {
          return false;
        }

        // Allowed if any dragged object is not yet in the target group, or is in it but the target
        // is not the last entry of its canonical group path. For example, path [G1, G2, G3] allows
        // target G2 (index 1 < 2) and refuses G3.
        return _draggedNodeIds.Any(objectId =>
        {
          var rhinoObject = doc.Objects.FindId(objectId);
          if (!(rhinoObject.Attributes.GetGroupList() ?? Array.Empty<int>()).Contains(target.TargetNode.NativeIndex))
          {
            return true;
          }

          IList<Guid> sliceChain = _snapshot?.GroupHierarchy.GetCanonicalGroupPath(objectId) ?? Array.Empty<Guid>();
          var targetPathIndex = sliceChain.IndexOf(target.TargetNode.Id);
          return targetPathIndex >= 0 && targetPathIndex < sliceChain.Count - 1;
        });
      }

      Rhino.DocObjects.Layer targetLayer;
      if (target.TargetNode.Kind == OutlinerNodeKind.Layer)
      {
        targetLayer = doc.Layers.FindId(target.TargetNode.Id);
      }
      else
      {
        // Dragged objects cannot be positioned relative to one of themselves.
        if (_draggedNodeIds.Contains(target.TargetNode.Id))
        {
          return false;
        }

        var targetObject = doc.Objects.FindId(target.TargetNode.Id);
        targetLayer = targetObject is null
          ? null
          : doc.Layers[targetObject.Attributes.LayerIndex];
      }

      if (targetLayer == null || targetLayer.IsDeleted || targetLayer.IsReference)
      {
        return false;
      }

      // Reordering among objects is allowed only when every dragged object has the same
      // presentation group id as the target object.
      if (target.TargetNode.Kind == OutlinerNodeKind.Object)
      {
        var targetGroupId = GetPresentationGroupId(target.TargetNode.Id);
        return !_draggedNodeIds.Any(id => GetPresentationGroupId(id) != targetGroupId);
      }

      return true;
    }

    private bool CanDropGroup(RhinoDoc doc, OutlinerDropTarget target)
    {
      var sources = _draggedGroupNodes ?? new List<OutlinerNodeReference>();
      if (doc is null || sources.Count == 0 || target?.TargetNode is null)
      {
        return false;
      }

      // Every dragged slice must be editable, so one slice that is empty or holds locked-out
      // members blocks the drop.
      if (sources.Any(candidate => !IsEditableGroupSlice(doc, candidate)))
      {
        return false;
      }

      if (target.TargetNode.Kind == OutlinerNodeKind.Layer)
      {
        if (target.Placement != OutlinerDropPlacement.Over)
        {
          return false;
        }

        var targetLayer = doc.Layers.FindId(target.TargetNode.Id);
        if (targetLayer == null || targetLayer.IsDeleted || targetLayer.IsReference)
        {
          return false;
        }

        if (sources.Count > 1)
        {
          // With several slices on a layer, those the layer already owns are ignored. At least one
          // must remain, and each remaining slice must have members on its own layer.
          var layerTargetSources = sources
            .Where(candidate => candidate.OwnerId != target.TargetNode.Id)
            .ToList();

          return layerTargetSources.Count > 0
            && layerTargetSources.All(candidate => GetGroupSliceMemberIds(doc, candidate).Count > 0);
        }

        var source = sources[0];
        // A single slice dropped on a different layer needs only members. Dropped on its own
        // layer, the drop means leaving its parent group, so the slice must lie on one layer and
        // have a non-empty parent id.
        if (target.TargetNode.Id != source.OwnerId)
        {
          return GetGroupSliceMemberIds(doc, source).Count > 0;
        }

        if (!IsSingleLayerGroupSlice(doc, source))
        {
          return false;
        }

        var parentGroupId = _snapshot?.GroupHierarchy.GetParentGroupId(source.Id);
        // A missing parent id or a parent id of Guid.Empty fails this check.
        return parentGroupId.HasValue && parentGroupId.Value != Guid.Empty;
      }

      // Before and After are handled as reordering among sibling slices.
      if (target.Placement is OutlinerDropPlacement.Before or OutlinerDropPlacement.After)
      {
        return CanReorderGroupSlices(sources, target.TargetNode);
      }

      if (sources.Count != 1)
      {
        return false;
      }

      // Nesting takes exactly one source and a different target slice on the same layer, and both
      // must lie on a single layer.
      var movingSource = sources[0];
      if (target.TargetNode.Kind != OutlinerNodeKind.GroupSlice
        || target.TargetNode.Id == movingSource.Id
        || target.TargetNode.OwnerId != movingSource.OwnerId
        || !IsSingleLayerGroupSlice(doc, movingSource)
        || !IsSingleLayerGroupSlice(doc, target.TargetNode))
      {
        return false;
      }

      // The two IsAncestorOrSelf calls test the relation in each direction. The first refuses the
      // drop outright, while the second allows it only when the target is not already the source's
      // direct parent.
      if (_snapshot?.GroupHierarchy.IsAncestorOrSelf(movingSource.Id, target.TargetNode.Id) == true)
      {
        return false;
      }

      var sourceParentId = _snapshot?.GroupHierarchy.GetParentGroupId(movingSource.Id) ?? Guid.Empty;
      if (_snapshot?.GroupHierarchy.IsAncestorOrSelf(target.TargetNode.Id, movingSource.Id) == true)
      {
        return sourceParentId != target.TargetNode.Id;
      }

      // Otherwise nesting needs source members not already in the target group. Source {A, B} and
      // target {A, B, C} give a subset, so the drop is refused.
      var sourceMemberIds = new HashSet<Guid>(GetGroupMemberIds(movingSource.Id));
      var targetMemberIds = new HashSet<Guid>(GetGroupMemberIds(target.TargetNode.Id));
      return sourceMemberIds.Count > 0
        && !sourceMemberIds.IsSubsetOf(targetMemberIds);
    }

    private bool CanReorderGroupSlices(
      IEnumerable<OutlinerNodeReference> sources,
      OutlinerNodeReference target)
    {
      if (_snapshot is null || target is null || target.Kind != OutlinerNodeKind.GroupSlice)
      {
        return false;
      }

      // Sources are deduplicated by their (Id, OwnerId) pair, so a slice selected twice is counted
      // once.
      var distinctSources = (sources ?? Enumerable.Empty<OutlinerNodeReference>())
        .Where(source => source != null)
        .GroupBy(source => new OutlinerGroupSliceKey(source.Id, source.OwnerId))
        .Select(group => group.First())
        .ToList();

      if (distinctSources.Count == 0
        || distinctSources.Any(source => source.OwnerId != target.OwnerId || source.Id == target.Id))
      {
        return false;
      }

      // Every source must share the target's parent id, and two missing parents compare equal, so
      // top-level slices can be reordered among themselves.
      var targetParentId = _snapshot.GroupHierarchy.GetParentGroupId(target.Id);
      return distinctSources.All(source => _snapshot.GroupHierarchy.GetParentGroupId(source.Id) == targetParentId);
    }

    /// <summary>
    /// Applies a group drop by following the same branches as CanDropGroup, and returns false when
    /// nothing is changed.
    /// </summary>
    private bool MoveDraggedGroup(RhinoDoc doc, OutlinerDropTarget target)
    {
      var sources = _draggedGroupNodes ?? new List<OutlinerNodeReference>();
      if (sources.Count == 0 || target?.TargetNode is null)
      {
        return false;
      }

      if (target.TargetNode.Kind == OutlinerNodeKind.GroupSlice
        && (target.Placement == OutlinerDropPlacement.Before || target.Placement == OutlinerDropPlacement.After))
      {
        return ReorderGroupSlices(doc, sources, target);
      }

      if (sources.Count > 1)
      {
        return target.TargetNode.Kind == OutlinerNodeKind.Layer
          && MoveGroupSlicesToLayer(doc, sources, target.TargetNode.Id);
      }

      var source = sources[0];
      var sourceGroup = _documentModel?.Groups.FirstOrDefault(item => item.Id == source.Id);
      if (sourceGroup == null || sourceGroup.MemberIds.Count == 0)
      {
        return false;
      }

      if (target.TargetNode.Kind == OutlinerNodeKind.GroupSlice)
      {
        PreserveGroupSliceExpansion(target.TargetNode);

        var targetGroup = doc.Groups.FindIndex(target.TargetNode.NativeIndex);
        if (targetGroup is null || targetGroup.IsDeleted || targetGroup.Id != target.TargetNode.Id)
        {
          return false;
        }

        // Nesting changes memberships rather than the group objects. Members leave the source's
        // ancestors that are not in the new chain and join the target and its ancestors. For
        // source ancestors [P, R] and target T with ancestors [R], the new chain is [T, R], so P's
        // index is removed and T's and R's indices are added.
        var memberIds = sourceGroup.MemberIds.Distinct().ToList();
        var removalsByMemberId = new Dictionary<Guid, IList<int>>();
        var sourceAncestorIds = GetGroupAncestorIds(source.Id);
        var newAncestorIds = new[] { target.TargetNode.Id }
          .Concat(GetGroupAncestorIds(target.TargetNode.Id))
          .Distinct()
          .ToList();
        var newAncestorSet = new HashSet<Guid>(newAncestorIds);
        var removedAncestorGroupIndices = sourceAncestorIds
          .Where(ancestorId => !newAncestorSet.Contains(ancestorId))
          .Select(groupId => _documentModel.Groups.FirstOrDefault(item => item.Id == groupId))
          .Where(item => item != null)
          .Select(item => item.Index)
          .Distinct()
          .ToList();

        // When no ancestor is left behind, the removal map stays empty and only additions are
        // requested.
        if (removedAncestorGroupIndices.Count > 0)
        {
          foreach (var memberId in memberIds)
          {
            removalsByMemberId[memberId] = removedAncestorGroupIndices;
          }
        }

        var newAncestorGroupIndices = newAncestorIds
          .Select(groupId => _documentModel.Groups.FirstOrDefault(item => item.Id == groupId))
          .Where(item => item != null)
          .Select(item => item.Index)
          .Distinct()
          .ToList();
        return ChangeObjectGroupMemberships(
          doc,
          removalsByMemberId,
          newAncestorGroupIndices,
          memberIds,
          OutlinerStrings.UndoMoveGroup);
      }

      if (target.TargetNode.Kind != OutlinerNodeKind.Layer)
      {
        return false;
      }

      // A drop on another layer moves the slice there.
      if (target.TargetNode.Id != source.OwnerId)
      {
        return MoveGroupSliceToLayer(doc, source, target.TargetNode.Id);
      }

      // A drop on its own layer takes the members out of their direct parent group. A missing
      // parent in the snapshot or in the model returns false.
      var parentId = _snapshot?.GroupHierarchy.GetParentGroupId(source.Id) ?? Guid.Empty;
      var parent = _documentModel?.Groups.FirstOrDefault(item => item.Id == parentId);
      if (parent is null)
      {
        return false;
      }

      // Each distinct member is mapped to the parent's index only, so its other group memberships
      // are left as they are.
      return RemoveObjectsFromGroups(
        doc,
        sourceGroup.MemberIds.Distinct().ToDictionary(id => id, _ => (IList<int>)new[] { parent.Index }),
        OutlinerStrings.UndoRemoveGroupFromParent);
    }
  }
}
