/*
 * Two filter states for the outliner. The layer state passes layers by scope, visibility, lock and
 * how many objects they hold. The object state passes objects by icon kind, user naming and
 * selection, and also carries a favorites-only flag. Both keep settable options whose defaults
 * mean no filtering, report whether they are active and how many conditions are set, and return to
 * defaults through Reset. Callers hand the document model, and for objects the current selection
 * set, to the match methods on every call, so neither state holds model data.
 */
using ObjectManager.Outliner;

namespace ObjectManager.Outliner;

internal sealed class OutlinerLayerFilterState
{
    /// <summary>
    /// These are the root layers for any scope other than All and CurrentLayerTree; a layer passes
    /// if it is one of them or nested below one. IsActive and ActiveConditionCount ignore this set,
    /// so only Scope turns it on.
    /// </summary>
    public HashSet<Guid> SelectedLayerIds { get; } = new HashSet<Guid>();

    public OutlinerLayerScopeMode Scope { get; set; } = OutlinerLayerScopeMode.All;

    public OutlinerLayerVisibilityFilter Visibility { get; set; } = OutlinerLayerVisibilityFilter.All;

    public OutlinerLockFilter Lock { get; set; } = OutlinerLockFilter.All;

    public OutlinerLayerOccupancyFilter Occupancy { get; set; } = OutlinerLayerOccupancyFilter.All;

    /// <summary>
    /// True when any of the four settings differs from All; a non-empty SelectedLayerIds alone
    /// never makes the filter active.
    /// </summary>
    public bool IsActive => Scope != OutlinerLayerScopeMode.All ||
                            Visibility != OutlinerLayerVisibilityFilter.All ||
                            Lock != OutlinerLockFilter.All ||
                            Occupancy != OutlinerLayerOccupancyFilter.All;

    public int ActiveConditionCount
    {
        get
        {
            var count = 0;
            if (Scope != OutlinerLayerScopeMode.All)
                count++;
            if (Visibility != OutlinerLayerVisibilityFilter.All)
                count++;
            if (Lock != OutlinerLockFilter.All)
                count++;
            if (Occupancy != OutlinerLayerOccupancyFilter.All)
                count++;

            return count;
        }
    }

    public void Reset()
    {
        Scope = OutlinerLayerScopeMode.All;
        Visibility = OutlinerLayerVisibilityFilter.All;
        Lock = OutlinerLockFilter.All;
        Occupancy = OutlinerLayerOccupancyFilter.All;
        SelectedLayerIds.Clear();
    }

    public bool Matches(OutlinerLayerModel? layer, OutlinerDocumentModel? model)
    {
        if (layer is null || model is null)
            return false;

        if (!MatchesScope(layer, model))
            return false;

        // A layer counts as visible only if its own flag is on and no ancestor hides it. Locking
        // works the other way: either its own lock or an inherited one counts.
        var isVisible = layer.OwnVisible && !layer.InheritedHidden;
        if (Visibility == OutlinerLayerVisibilityFilter.On && !isVisible)
            return false;
        if (Visibility == OutlinerLayerVisibilityFilter.Off && isVisible)
            return false;

        var isLocked = layer.OwnLocked || layer.InheritedLocked;
        if (Lock == OutlinerLockFilter.Locked && !isLocked)
            return false;
        if (Lock == OutlinerLockFilter.Unlocked && isLocked)
            return false;

        // WithObjects rejects counts of zero or below, while Empty requires exactly zero, so a
        // negative count passes neither.
        if (Occupancy == OutlinerLayerOccupancyFilter.WithObjects && layer.TopLevelObjectCount <= 0)
            return false;
        if (Occupancy == OutlinerLayerOccupancyFilter.Empty && layer.TopLevelObjectCount != 0)
            return false;

        return true;
    }

    /// <summary>
    /// Checks scope alone, apart from the other conditions. CurrentLayerTree uses the first layer
    /// flagged current and rejects every layer when none is flagged. The remaining scope accepts
    /// layers under any id in SelectedLayerIds, and an empty set rejects all.
    /// </summary>
    public bool MatchesScope(OutlinerLayerModel? layer, OutlinerDocumentModel? model)
    {
        if (layer is null || model is null)
            return false;

        if (Scope == OutlinerLayerScopeMode.All)
            return true;

        if (Scope == OutlinerLayerScopeMode.CurrentLayerTree)
        {
            var current = model.Layers.FirstOrDefault(item => item.IsCurrent);
            return current is not null && IsDescendantOrSelf(layer.Id, current.Id, model.LayersById);
        }

        return SelectedLayerIds.Any(rootId => IsDescendantOrSelf(layer.Id, rootId, model.LayersById));
    }

    /// <summary>
    /// Walks parent links up from layerId until it reaches rootId. The walk stops at Guid.Empty, at
    /// an id missing from the map, or on a repeated id, so a cyclic chain ends in false. Example:
    /// C's parent is B and B's parent is A; with root A the walk visits C, B, A and returns true.
    /// </summary>
    private static bool IsDescendantOrSelf(
        Guid layerId,
        Guid rootId,
        IDictionary<Guid, OutlinerLayerModel> layersById)
    {
        var currentId = layerId;
        var visited = new HashSet<Guid>();
        while (currentId != Guid.Empty && visited.Add(currentId))
        {
            if (currentId == rootId)
                return true;
            if (!layersById.TryGetValue(currentId, out var layer))
                break;
            currentId = layer.ParentId;
        }

        return false;
    }
}

internal sealed class OutlinerContentFilterState
{
    public ISet<OutlinerIconKind> ObjectTypes { get; } = new HashSet<OutlinerIconKind>();

    public bool FavoritesOnly { get; set; }

    public bool SelectedObjectsOnly { get; set; }

    public bool UserNamedOnly { get; set; }

    /// <summary>
    /// Any chosen type or any flag makes the filter active. HasObjectCriteria is the same test
    /// without FavoritesOnly, and PreservesLayerRows depends on FavoritesOnly alone.
    /// </summary>
    public bool IsActive => ObjectTypes.Count > 0 ||
                            FavoritesOnly ||
                            SelectedObjectsOnly ||
                            UserNamedOnly;

    public bool HasObjectCriteria => ObjectTypes.Count > 0 ||
                                     SelectedObjectsOnly ||
                                     UserNamedOnly;

    public bool PreservesLayerRows => !FavoritesOnly;

    /// <summary>
    /// Each selected icon kind counts on its own, so two types plus FavoritesOnly give 3.
    /// </summary>
    public int ActiveConditionCount => ObjectTypes.Count +
                                       (FavoritesOnly ? 1 : 0) +
                                       (SelectedObjectsOnly ? 1 : 0) +
                                       (UserNamedOnly ? 1 : 0);

    public void Reset()
    {
        ObjectTypes.Clear();
        FavoritesOnly = false;
        SelectedObjectsOnly = false;
        UserNamedOnly = false;
    }

    /// <summary>
    /// An empty type set accepts every non-null object.
    /// </summary>
    public bool MatchesObjectType(OutlinerObjectModel? item)
    {
        return item is not null &&
               (ObjectTypes.Count == 0 || ObjectTypes.Contains(item.IconKind));
    }

    /// <summary>
    /// FavoritesOnly is not checked here. With SelectedObjectsOnly set, a null selection set
    /// rejects everything. The null-forgiving operators are reached only after MatchesObjectType
    /// has ruled out a null item.
    /// </summary>
    public bool MatchesObject(OutlinerObjectModel? item, ISet<Guid>? selectedObjectIds)
    {
        if (!MatchesObjectType(item))
            return false;

        if (UserNamedOnly && !item!.IsUserNamed)
            return false;

        if (SelectedObjectsOnly)
        {
            if (selectedObjectIds is null || !selectedObjectIds.Contains(item!.Id))
                return false;
        }

        return true;
    }
}
