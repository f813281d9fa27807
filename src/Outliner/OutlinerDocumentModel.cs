/*
 * Holds one snapshot of an outliner document (layers, objects, groups, per-object history links
 * and block definitions) plus lookup dictionaries by Id, by Index, by layer and by parent layer.
 * The constructor copies the input lists and builds each lookup from them, so the lists and
 * lookups start out consistent. TryAddLayer and TryReplaceLayerObjects then edit lists and lookups
 * together. Both check every rule before changing anything, so a false return leaves the model as
 * it was and names the broken rule in failureReason. The group hierarchy is built on first read
 * and dropped after each successful replacement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner;

internal sealed class OutlinerDocumentModel
{
    /// <summary>
    /// Cache behind GroupHierarchy; null means the next read rebuilds it.
    /// </summary>
    private OutlinerGroupHierarchy? _groupHierarchy;

    public OutlinerDocumentModel(
        IList<OutlinerLayerModel> layers,
        IList<OutlinerObjectModel> objects,
        IList<OutlinerGroupModel> groups,
        IDictionary<Guid, OutlinerHistoryModel> historyByObjectId,
        IDictionary<Guid, OutlinerBlockDefinitionModel>? blockDefinitionsById = null)
    {
        // ToList copies the input lists, so later edits here don't reach the caller's lists. The
        // two dictionaries below are kept as passed, so removals from HistoryByObjectId do reach
        // the caller's dictionary.
        Layers = (layers ?? Array.Empty<OutlinerLayerModel>()).ToList();
        Objects = (objects ?? Array.Empty<OutlinerObjectModel>()).ToList();
        Groups = (groups ?? Array.Empty<OutlinerGroupModel>()).ToList();
        HistoryByObjectId = historyByObjectId ?? new Dictionary<Guid, OutlinerHistoryModel>();
        BlockDefinitionsById = blockDefinitionsById ?? new Dictionary<Guid, OutlinerBlockDefinitionModel>();
        // ToDictionary throws on a repeated key, so two layers sharing an Id or an Index, or
        // objects or groups with repeated keys, make construction fail.
        LayersById = Layers.ToDictionary(item => item.Id);
        LayersByIndex = Layers.ToDictionary(item => item.Index);
        ObjectsById = Objects.ToDictionary(item => item.Id);
        GroupsById = Groups.ToDictionary(item => item.Id);
        GroupsByIndex = Groups.ToDictionary(item => item.Index);
        // A layer with no objects gets no entry here until TryAddLayer or TryReplaceLayerObjects
        // adds one.
        ObjectsByLayerId = Objects
            .GroupBy(item => item.LayerId)
            .ToDictionary(group => group.Key, group => (IList<OutlinerObjectModel>)group.ToList());
        // Only loaded layers are counted; others keep the TopLevelObjectCount they arrived with,
        // by default -1. A loaded layer holding 3 objects gets 3, and a loaded layer with none
        // gets 0.
        foreach (var layer in Layers.Where(item => item.ObjectsLoaded))
        {
            layer.TopLevelObjectCount = ObjectsByLayerId.TryGetValue(layer.Id, out var layerObjects)
                ? layerObjects.Count
                : 0;
        }
        // Root layers with ParentId Guid.Empty land under the Guid.Empty key; leaf layers get no
        // entry of their own here, unlike in TryAddLayer.
        ChildLayerIdsByParentId = Layers
            .GroupBy(item => item.ParentId)
            .ToDictionary(group => group.Key, group => (IList<Guid>)group.Select(item => item.Id).ToList());
        // Counts memberships rather than distinct objects: an object in two groups adds 2.
        GroupMembershipCount = Groups.Sum(item => item.MemberIds.Count);
    }

    public IList<OutlinerLayerModel> Layers { get; }

    public IList<OutlinerObjectModel> Objects { get; }

    public IList<OutlinerGroupModel> Groups { get; }

    public IDictionary<Guid, OutlinerHistoryModel> HistoryByObjectId { get; }

    public IDictionary<Guid, OutlinerBlockDefinitionModel> BlockDefinitionsById { get; }

    public IDictionary<Guid, OutlinerLayerModel> LayersById { get; }

    public IDictionary<int, OutlinerLayerModel> LayersByIndex { get; }

    public IDictionary<Guid, OutlinerObjectModel> ObjectsById { get; }

    public IDictionary<Guid, OutlinerGroupModel> GroupsById { get; }

    public IDictionary<int, OutlinerGroupModel> GroupsByIndex { get; }

    public IDictionary<Guid, IList<OutlinerObjectModel>> ObjectsByLayerId { get; }

    public IDictionary<Guid, IList<Guid>> ChildLayerIdsByParentId { get; }

    public int GroupMembershipCount { get; private set; }

    /// <summary>
    /// Adds or overwrites definitions by Id, skipping Guid.Empty keys and null values; a null
    /// argument does nothing.
    /// </summary>
    public void MergeBlockDefinitions(IDictionary<Guid, OutlinerBlockDefinitionModel>? definitions)
    {
        foreach (var entry in definitions ?? new Dictionary<Guid, OutlinerBlockDefinitionModel>())
        {
            if (entry.Key != Guid.Empty && entry.Value != null)
            {
                BlockDefinitionsById[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>
    /// Created from this model on first read and reused until TryReplaceLayerObjects clears the
    /// cache.
    /// </summary>
    public OutlinerGroupHierarchy GroupHierarchy =>
        _groupHierarchy ??= OutlinerGroupHierarchy.Create(this);

    public bool TryAddLayer(OutlinerLayerModel layer, out string failureReason)
    {
        failureReason = string.Empty;
        if (layer == null || layer.Id == Guid.Empty || layer.Index < 0)
        {
            failureReason = "invalid-layer";
            return false;
        }

        if (LayersById.ContainsKey(layer.Id) || LayersByIndex.ContainsKey(layer.Index))
        {
            failureReason = "duplicate-layer";
            return false;
        }

        // Guid.Empty means a root layer; any other parent must already be present, so parents must
        // be added before their children.
        if (layer.ParentId != Guid.Empty && !LayersById.ContainsKey(layer.ParentId))
        {
            failureReason = "missing-parent-layer";
            return false;
        }

        // The count starts at 0 whatever ObjectsLoaded says, and the layer gets an empty object
        // list.
        layer.TopLevelObjectCount = 0;
        Layers.Add(layer);
        LayersById[layer.Id] = layer;
        LayersByIndex[layer.Index] = layer;
        ObjectsByLayerId[layer.Id] = new List<OutlinerObjectModel>();
        // Appends to the parent's child list, creating that list for the parent's first child.
        if (!ChildLayerIdsByParentId.TryGetValue(layer.ParentId, out var siblings))
        {
            siblings = new List<Guid>();
            ChildLayerIdsByParentId[layer.ParentId] = siblings;
        }

        siblings.Add(layer.Id);
        // Gives the new layer an empty child list so lookups by its Id find an entry.
        if (!ChildLayerIdsByParentId.ContainsKey(layer.Id))
        {
            ChildLayerIdsByParentId[layer.Id] = new List<Guid>();
        }

        return true;
    }

    /// <summary>
    /// Replaces the whole object set of each layer keyed in replacements with the captured list,
    /// and optionally swaps groups by index, where a null value deletes the group at that index. On
    /// failure removedObjectIds is empty. On success it holds the ids that were on a replaced layer
    /// but are absent from the capture.
    /// </summary>
    public bool TryReplaceLayerObjects(
        IDictionary<Guid, IList<OutlinerObjectModel>> replacements,
        out ISet<Guid> removedObjectIds,
        out string failureReason,
        IDictionary<int, OutlinerGroupModel>? groupReplacements = null)
    {
        removedObjectIds = new HashSet<Guid>();
        failureReason = string.Empty;
        if (replacements == null || replacements.Count == 0)
        {
            failureReason = "no-dirty-layers";
            return false;
        }

        var dirtyLayerIds = new HashSet<Guid>(replacements.Keys);
        if (dirtyLayerIds.Any(id => !LayersById.ContainsKey(id)))
        {
            failureReason = "missing-layer-model";
            return false;
        }

        var existingDirtyObjects = Objects.Where(item => dirtyLayerIds.Contains(item.LayerId)).ToList();
        var existingDirtyObjectsById = existingDirtyObjects.ToDictionary(item => item.Id);
        // A null capture list counts as empty, so all of that layer's objects are removed.
        var replacementObjects = replacements.Values.SelectMany(entry => entry ?? Array.Empty<OutlinerObjectModel>()).ToList();
        // Each captured object must be non-null, sit on one of the replaced layers and carry a
        // non-empty Id used once; the null test runs first so GroupBy never reads Id from null.
        if (replacementObjects.Any(item => item == null || !dirtyLayerIds.Contains(item.LayerId))
            || replacementObjects.GroupBy(item => item.Id).Any(group => group.Key == Guid.Empty || group.Count() > 1))
        {
            failureReason = "invalid-layer-capture";
            return false;
        }

        // A captured Id may not match an object on a layer that is not being replaced.
        var outsideIds = new HashSet<Guid>(Objects.Where(item => !dirtyLayerIds.Contains(item.LayerId)).Select(item => item.Id));
        if (replacementObjects.Any(item => outsideIds.Contains(item.Id)))
        {
            failureReason = "duplicate-object-id";
            return false;
        }

        var replacementObjectsById = replacementObjects.ToDictionary(item => item.Id);
        // Works on a copy of the index map so the real groups stay untouched until every check
        // passes.
        var proposedGroupsByIndex = GroupsByIndex.ToDictionary(entry => entry.Key, entry => entry.Value);
        // Only these groups may change membership: the old group at each replaced index and its
        // replacement.
        var allowedChangedGroupIds = new HashSet<Guid>();
        foreach (var entry in groupReplacements ?? new Dictionary<int, OutlinerGroupModel>())
        {
            if (proposedGroupsByIndex.TryGetValue(entry.Key, out var oldGroup))
            {
                allowedChangedGroupIds.Add(oldGroup.Id);
            }

            if (entry.Value == null)
            {
                proposedGroupsByIndex.Remove(entry.Key);
            }
            else
            {
                allowedChangedGroupIds.Add(entry.Value.Id);
                proposedGroupsByIndex[entry.Key] = entry.Value;
            }
        }

        var proposedGroupsById = proposedGroupsByIndex.Values.ToDictionary(item => item.Id);
        // A removed object may only have belonged to changeable groups. For a kept object, the
        // symmetric difference of old and new GroupIds must be changeable: old {G1,G2} and new
        // {G2,G3} give {G1,G3}, so both must be changeable.
        foreach (var existingObject in existingDirtyObjects)
        {
            if (!replacementObjectsById.TryGetValue(existingObject.Id, out var replacementObject))
            {
                if (existingObject.GroupIds.Any(id => !allowedChangedGroupIds.Contains(id)))
                {
                    failureReason = "removed-group-member";
                    return false;
                }
                continue;
            }

            var membershipDelta = new HashSet<Guid>(existingObject.GroupIds);
            membershipDelta.SymmetricExceptWith(replacementObject.GroupIds);
            if (membershipDelta.Any(id => !allowedChangedGroupIds.Contains(id)))
            {
                failureReason = "changed-group-membership";
                return false;
            }
        }

        // A new object may only join changeable groups.
        foreach (var replacementObject in replacementObjects)
        {
            if (!existingDirtyObjectsById.ContainsKey(replacementObject.Id)
                && replacementObject.GroupIds.Any(id => !allowedChangedGroupIds.Contains(id)))
            {
                failureReason = "added-group-member";
                return false;
            }
        }

        // The object set as it would be after the swap; every group it references must exist among
        // the proposed groups.
        var proposedObjects = Objects.Where(item => !dirtyLayerIds.Contains(item.LayerId))
            .Concat(replacementObjects)
            .ToDictionary(item => item.Id);
        if (proposedObjects.Values.Any(item => item.GroupIds.Any(groupId => !proposedGroupsById.ContainsKey(groupId))))
        {
            failureReason = "unknown-proposed-group";
            return false;
        }

        // Each supplied group's MemberIds must equal exactly the proposed objects that list its
        // Id, so the object capture and group capture agree in both directions.
        foreach (var group in (groupReplacements ?? new Dictionary<int, OutlinerGroupModel>()).Values.Where(item => item != null))
        {
            var memberIds = new HashSet<Guid>(group.MemberIds);
            var derivedIds = new HashSet<Guid>(proposedObjects.Values.Where(item => item.GroupIds.Contains(group.Id)).Select(item => item.Id));
            if (!memberIds.SetEquals(derivedIds))
            {
                failureReason = "incomplete-group-capture";
                return false;
            }
        }

        var newIds = new HashSet<Guid>(replacementObjectsById.Keys);
        removedObjectIds = new HashSet<Guid>(existingDirtyObjectsById.Keys.Where(id => !newIds.Contains(id)));
        // Walks backward so RemoveAt does not shift entries not yet visited.
        for (var i = Objects.Count - 1; i >= 0; i--)
        {
            if (dirtyLayerIds.Contains(Objects[i].LayerId))
            {
                Objects.RemoveAt(i);
            }
        }

        foreach (var objectModel in existingDirtyObjects)
        {
            ObjectsById.Remove(objectModel.Id);
        }

        // The captured list instance itself becomes the layer's object list. Its objects are
        // appended to Objects after the untouched ones, and the layer count is set even when
        // ObjectsLoaded is false.
        foreach (var dirtyLayerId in dirtyLayerIds)
        {
            var layerObjects = replacements.TryGetValue(dirtyLayerId, out var capturedObjects)
                ? capturedObjects ?? new List<OutlinerObjectModel>()
                : new List<OutlinerObjectModel>();
            ObjectsByLayerId[dirtyLayerId] = layerObjects;
            if (LayersById.TryGetValue(dirtyLayerId, out var layer))
            {
                layer.TopLevelObjectCount = layerObjects.Count;
            }

            foreach (var objectModel in layerObjects)
            {
                Objects.Add(objectModel);
                ObjectsById[objectModel.Id] = objectModel;
            }
        }

        // History is dropped only for removed objects; entries for kept and new objects are left
        // as they were.
        foreach (var removedObjectId in removedObjectIds)
        {
            HistoryByObjectId.Remove(removedObjectId);
        }

        // Applies each group swap to Groups and both group lookups; a null value only removes the
        // old group.
        foreach (var entry in groupReplacements ?? new Dictionary<int, OutlinerGroupModel>())
        {
            if (GroupsByIndex.TryGetValue(entry.Key, out var oldGroup))
            {
                Groups.Remove(oldGroup);
                GroupsByIndex.Remove(entry.Key);
                GroupsById.Remove(oldGroup.Id);
            }

            if (entry.Value != null)
            {
                Groups.Add(entry.Value);
                GroupsByIndex[entry.Key] = entry.Value;
                GroupsById[entry.Value.Id] = entry.Value;
            }
        }

        // Recounts memberships and clears the cached hierarchy so the next read rebuilds it from
        // the new groups.
        GroupMembershipCount = Groups.Sum(item => item.MemberIds.Count);
        _groupHierarchy = null;
        return true;
    }
}
