/*
 * Infers a nesting tree from plain group membership lists and answers lookups on it. Create keeps
 * only members that exist as objects. Among groups whose members all sit on one layer, a group
 * becomes the child of its smallest strict superset on that layer, provided that superset is
 * unique. Each object then gets one canonical container group and the root-to-container path, and
 * the three maps stay fixed once built. Unknown ids give Guid.Empty or an empty path. A second
 * class indexes object ids against integer group indices.
 */
namespace ObjectManager.Outliner;

internal sealed class OutlinerGroupHierarchy
{
    /// <summary>
    /// Maps a child group to its inferred parent; a group without a unique nearest superset has no
    /// entry, which reads as Guid.Empty.
    /// </summary>
    private readonly IDictionary<Guid, Guid> _parentByGroupId;
    private readonly IDictionary<Guid, Guid> _containerByObjectId;
    /// <summary>
    /// Paths run root first and end at the object's canonical container; an object without a
    /// container gets an empty path.
    /// </summary>
    private readonly IDictionary<Guid, IList<Guid>> _pathByObjectId;

    private OutlinerGroupHierarchy(
        IDictionary<Guid, Guid> parentByGroupId,
        IDictionary<Guid, Guid> containerByObjectId,
        IDictionary<Guid, IList<Guid>> pathByObjectId)
    {
        _parentByGroupId = parentByGroupId;
        _containerByObjectId = containerByObjectId;
        _pathByObjectId = pathByObjectId;
    }

    public static OutlinerGroupHierarchy Create(OutlinerDocumentModel model)
    {
        var objectsById = model.ObjectsById;
        var groupsById = model.GroupsById;
        // Member ids not found among the model's objects are dropped first, so they affect neither
        // layer counts nor superset tests.
        var memberSets = model.Groups.ToDictionary(
            group => group.Id,
            group => new HashSet<Guid>(group.MemberIds.Where(objectsById.ContainsKey)));
        // Groups left empty, or with members on more than one layer, take no part in nesting and
        // remain roots.
        var singleLayerGroupsByLayer = model.Groups
            .Select(group =>
            {
                var members = memberSets[group.Id];
                var layerIds = members
                    .Select(id => objectsById[id].LayerId)
                    .Distinct()
                    .ToList();

                return new
                {
                    Group = group,
                    Members = members,
                    LayerIds = layerIds
                };
            })
            .Where(item => item.Members.Count > 0 && item.LayerIds.Count == 1)
            .GroupBy(item => item.LayerIds[0]);

        var parentByGroupId = new Dictionary<Guid, Guid>();
        foreach (var layerGroup in singleLayerGroupsByLayer)
        {
            var candidates = layerGroup.ToList();
            foreach (var child in candidates)
            {
                // Requiring strictly more members makes every parent larger than its child. Parent
                // links therefore cannot form a cycle, and groups with equal member sets stay
                // unrelated.
                var supersets = candidates.Where(parent =>
                        parent.Group.Id != child.Group.Id &&
                        parent.Members.Count > child.Members.Count &&
                        parent.Members.IsSupersetOf(child.Members))
                    .ToList();
                if (supersets.Count == 0)
                    continue;

                // Example: child {a,b} with supersets {a,b,c} and {a,b,d} ties at three members,
                // so it gets no parent. With {a,b,c} and {a,b,c,d} instead, it takes {a,b,c}.
                var smallestCount = supersets.Min(item => item.Members.Count);
                var nearest = supersets.Where(item => item.Members.Count == smallestCount).ToList();
                if (nearest.Count == 1)
                    parentByGroupId[child.Group.Id] = nearest[0].Group.Id;
            }
        }

        var containerByObjectId = new Dictionary<Guid, Guid>();
        var pathByObjectId = new Dictionary<Guid, IList<Guid>>();
        foreach (var item in model.Objects)
        {
            // Unknown and repeated group ids on the object are removed first; every object gets an
            // entry, Guid.Empty when it has no container.
            var canonicalId = FindCanonicalContainer(
                item.GroupIds.Where(groupsById.ContainsKey).Distinct().ToList(),
                parentByGroupId);

            containerByObjectId[item.Id] = canonicalId;
            pathByObjectId[item.Id] = BuildPath(canonicalId, parentByGroupId);
        }

        return new OutlinerGroupHierarchy(parentByGroupId, containerByObjectId, pathByObjectId);
    }

    public Guid GetParentGroupId(Guid groupId)
    {
        return _parentByGroupId.TryGetValue(groupId, out var parentId) ? parentId : Guid.Empty;
    }

    public Guid GetCanonicalContainerId(Guid objectId)
    {
        return _containerByObjectId.TryGetValue(objectId, out var canonicalId)
            ? canonicalId
            : Guid.Empty;
    }

    public IList<Guid> GetCanonicalGroupPath(Guid objectId)
    {
        return _pathByObjectId.TryGetValue(objectId, out var path)
            ? path
            : Array.Empty<Guid>();
    }

    /// <summary>
    /// True when the ids are equal; false if either is Guid.Empty. The visited set ends the walk on
    /// a repeated id.
    /// </summary>
    public bool IsAncestorOrSelf(Guid possibleAncestorId, Guid groupId)
    {
        if (possibleAncestorId == Guid.Empty || groupId == Guid.Empty)
            return false;

        var currentId = groupId;
        var visited = new HashSet<Guid>();
        while (currentId != Guid.Empty && visited.Add(currentId))
        {
            if (currentId == possibleAncestorId)
                return true;
            currentId = GetParentGroupId(currentId);
        }

        return false;
    }

    /// <summary>
    /// Picks the deepest group the object belongs to. Leaves are memberships that are not an
    /// ancestor of another membership, and a single leaf wins outright. With several leaves, the
    /// result is the deepest membership on every leaf's path, or Guid.Empty if they share none.
    /// Example: memberships P, A and B, where A and B are children of P, give leaves A and B, paths
    /// {P,A} and {P,B}, common {P}, so P.
    /// </summary>
    private static Guid FindCanonicalContainer(
        IList<Guid> memberships,
        IDictionary<Guid, Guid> parentByGroupId)
    {
        if (memberships.Count == 0)
            return Guid.Empty;

        var membershipSet = new HashSet<Guid>(memberships);
        var leaves = memberships
            .Where(groupId => !memberships.Any(otherId =>
                otherId != groupId && IsAncestor(groupId, otherId, parentByGroupId)))
            .ToList();

        if (leaves.Count == 1)
            return leaves[0];

        HashSet<Guid>? common = null;
        foreach (var leaf in leaves)
        {
            var path = new HashSet<Guid>(BuildPath(leaf, parentByGroupId)
                .Where(membershipSet.Contains));
            if (common is null)
                common = path;
            else
                common.IntersectWith(path);
        }

        if (common is null || common.Count == 0)
            return Guid.Empty;

        // Every id in common lies on one leaf's path, so the greatest depth picks the one nearest
        // the leaves; depth counts the group itself, so a root is 1.
        return common
            .OrderByDescending(id => GetDepth(id, parentByGroupId))
            .First();
    }

    /// <summary>
    /// Starts from groupId's parent, so a group is not its own ancestor here, unlike
    /// IsAncestorOrSelf; a group with no parent entry gives false.
    /// </summary>
    private static bool IsAncestor(
        Guid possibleAncestorId,
        Guid groupId,
        IDictionary<Guid, Guid> parentByGroupId)
    {
        if (!parentByGroupId.TryGetValue(groupId, out var currentId))
            return false;

        var visited = new HashSet<Guid>();
        while (currentId != Guid.Empty && visited.Add(currentId))
        {
            if (currentId == possibleAncestorId)
                return true;
            if (!parentByGroupId.TryGetValue(currentId, out currentId))
                break;
        }

        return false;
    }

    /// <summary>
    /// Collects groupId and its ancestors, then reverses the list so the root comes first;
    /// Guid.Empty yields an empty list.
    /// </summary>
    private static IList<Guid> BuildPath(
        Guid groupId,
        IDictionary<Guid, Guid> parentByGroupId)
    {
        var path = new List<Guid>();
        var currentId = groupId;
        var visited = new HashSet<Guid>();
        while (currentId != Guid.Empty && visited.Add(currentId))
        {
            path.Add(currentId);
            currentId = parentByGroupId.TryGetValue(currentId, out var parentId)
                ? parentId
                : Guid.Empty;
        }

        path.Reverse();
        return path;
    }

    private static int GetDepth(Guid groupId, IDictionary<Guid, Guid> parentByGroupId)
    {
        var depth = 0;
        var currentId = groupId;
        var visited = new HashSet<Guid>();
        while (currentId != Guid.Empty && visited.Add(currentId))
        {
            depth++;
            currentId = parentByGroupId.TryGetValue(currentId, out var parentId)
                ? parentId
                : Guid.Empty;
        }

        return depth;
    }
}

/// <summary>
/// Maps object ids to integer group indices in both directions. Add ignores an empty id or a null
/// list, drops negative and repeated indices, and does nothing if none remain.
/// </summary>
internal sealed class OutlinerGroupMembershipIndex
{
    private readonly Dictionary<int, IList<Guid>> _memberIdsByGroupIndex =
        new Dictionary<int, IList<Guid>>();
    private readonly Dictionary<Guid, IList<int>> _groupIndicesByObjectId =
        new Dictionary<Guid, IList<int>>();

    public IDictionary<int, IList<Guid>> MemberIdsByGroupIndex => _memberIdsByGroupIndex;

    public IDictionary<Guid, IList<int>> GroupIndicesByObjectId => _groupIndicesByObjectId;

    public int MembershipCount { get; private set; }

    public void Add(Guid objectId, IEnumerable<int>? groupIndices)
    {
        if (objectId == Guid.Empty || groupIndices is null)
            return;

        List<int>? normalized = null;
        foreach (var groupIndex in groupIndices)
        {
            if (groupIndex < 0)
                continue;

            normalized ??= new List<int>();
            if (!normalized.Contains(groupIndex))
                normalized.Add(groupIndex);
        }

        if (normalized is null || normalized.Count == 0)
            return;

        // Overwrites any earlier list for this object, while the member lists and MembershipCount
        // only grow.
        _groupIndicesByObjectId[objectId] = normalized;
        foreach (var groupIndex in normalized)
        {
            if (!_memberIdsByGroupIndex.TryGetValue(groupIndex, out var memberIds))
            {
                memberIds = new List<Guid>();
                _memberIdsByGroupIndex[groupIndex] = memberIds;
            }

            memberIds.Add(objectId);
            // Counts object-group pairs, so an object in three groups adds 3.
            MembershipCount++;
        }
    }
}
