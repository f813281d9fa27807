/*
 * Checks the layer and content filters. OutlinerLayerFilterState.Matches tests one layer against
 * scope, visibility, lock and occupancy conditions, and uses the document model to walk parents
 * for tree scopes. OutlinerContentFilterState.MatchesObject tests one object against type,
 * user-named and selected-only conditions. Both report which conditions count as active.
 */
using ObjectManager.Outliner;
using Xunit;
using static ObjectManager.Tests.ModelFactory;

namespace ObjectManager.Tests;

public class OutlinerFilterTests
{
    /// <summary>
    /// A model with no layers, for conditions that need no walk through the layer tree.
    /// </summary>
    private static readonly OutlinerDocumentModel EmptyModel = Document(Array.Empty<OutlinerLayerModel>());

    [Fact]
    public void ScopeKeepsTheCurrentOrSelectedLayerTreesAndSurvivesParentCycles()
    {
        Guid root = Id(1), child = Id(2), grandchild = Id(3), other = Id(4), loopA = Id(5), loopB = Id(6);
        var layers = new[]
        {
            Layer(root, 0), Layer(child, 1, root), Layer(grandchild, 2, child), Layer(other, 3),
            Layer(loopA, 4, loopB), Layer(loopB, 5, loopA),
        };
        // Only child is current, so the current tree is child plus grandchild. Root above it never
        // matches, and neither does the loopA/loopB parent cycle, which the walk must get through
        // without hanging.
        layers[1].IsCurrent = true;
        var model = Document(layers);
        var filter = new OutlinerLayerFilterState { Scope = OutlinerLayerScopeMode.CurrentLayerTree };
        bool[] Matches() => layers.Select(layer => filter.Matches(layer, model)).ToArray();

        Assert.Equal(new[] { false, true, true, false, false, false }, Matches());
        layers[1].IsCurrent = false;
        // With no current layer, nothing matches.
        Assert.Equal(new bool[6], Matches());

        filter.Scope = OutlinerLayerScopeMode.SelectedLayerTrees;
        // A selected-tree scope with an empty selection also matches nothing.
        Assert.Equal(new bool[6], Matches());
        filter.SelectedLayerIds.UnionWith(new[] { grandchild, other });
        // Each selected layer brings its own subtree but not its ancestors, so only grandchild and
        // other match.
        Assert.Equal(new[] { false, false, true, true, false, false }, Matches());

        filter.Scope = OutlinerLayerScopeMode.All;
        // A null layer or a null model never matches, even with scope All.
        Assert.False(filter.Matches(null, model));
        Assert.False(filter.Matches(layers[0], null));
    }

    [Fact]
    public void VisibilityAndLockUseTheEffectiveState()
    {
        var shownByItself = new OutlinerLayerModel { OwnVisible = true };
        var hiddenByParent = new OutlinerLayerModel { OwnVisible = true, InheritedHidden = true };
        var lockedByParent = new OutlinerLayerModel { OwnVisible = true, InheritedLocked = true };
        var lockedItself = new OutlinerLayerModel { OwnVisible = true, OwnLocked = true };
        var layers = new[] { shownByItself, hiddenByParent, lockedByParent, lockedItself };
        var filter = new OutlinerLayerFilterState();
        bool[] Matches() => layers.Select(layer => filter.Matches(layer, EmptyModel)).ToArray();

        filter.Visibility = OutlinerLayerVisibilityFilter.On;
        // Visibility uses the effective state: a layer shown by itself but hidden by its parent
        // counts as off. Locks do not affect this condition.
        Assert.Equal(new[] { true, false, true, true }, Matches());
        filter.Visibility = OutlinerLayerVisibilityFilter.Off;
        Assert.Equal(new[] { false, true, false, false }, Matches());

        filter.Visibility = OutlinerLayerVisibilityFilter.All;
        filter.Lock = OutlinerLockFilter.Locked;
        // Lock counts a layer's own lock and an inherited lock alike.
        Assert.Equal(new[] { false, false, true, true }, Matches());
        filter.Lock = OutlinerLockFilter.Unlocked;
        Assert.Equal(new[] { true, true, false, false }, Matches());
    }

    [Fact]
    public void OccupancyNeedsAKnownObjectCount()
    {
        var layers = new[] { 2, 0, -1 }.Select(count => new OutlinerLayerModel { TopLevelObjectCount = count }).ToArray();
        var filter = new OutlinerLayerFilterState { Occupancy = OutlinerLayerOccupancyFilter.WithObjects };
        bool[] Matches() => layers.Select(layer => filter.Matches(layer, EmptyModel)).ToArray();

        // A count of -1 matches neither WithObjects nor Empty.
        Assert.Equal(new[] { true, false, false }, Matches());
        filter.Occupancy = OutlinerLayerOccupancyFilter.Empty;
        Assert.Equal(new[] { false, true, false }, Matches());
    }

    [Fact]
    public void ContentFilterRequiresEveryObjectCondition()
    {
        var curve = new OutlinerObjectModel { Id = Id(1), IconKind = OutlinerIconKind.Curve };
        var namedMesh = new OutlinerObjectModel { Id = Id(2), IconKind = OutlinerIconKind.Mesh, IsUserNamed = true };
        var filter = new OutlinerContentFilterState();

        // With no conditions set, any object matches, but a null object never does.
        Assert.True(filter.MatchesObject(curve, null));
        Assert.False(filter.MatchesObject(null, null));

        filter.ObjectTypes.Add(OutlinerIconKind.Mesh);
        // A non-empty type set keeps only objects whose IconKind is listed.
        Assert.False(filter.MatchesObject(curve, null));
        Assert.True(filter.MatchesObject(namedMesh, null));

        filter.ObjectTypes.Clear();
        filter.UserNamedOnly = true;
        Assert.False(filter.MatchesObject(curve, null));

        filter.SelectedObjectsOnly = true;
        // Selected-only needs a selection set containing the object's id. A null set matches
        // nothing.
        Assert.False(filter.MatchesObject(namedMesh, null));
        Assert.False(filter.MatchesObject(namedMesh, new HashSet<Guid> { curve.Id }));
        Assert.True(filter.MatchesObject(namedMesh, new HashSet<Guid> { namedMesh.Id }));
    }

    [Fact]
    public void ActivityCountsConditionsButNotTheLayerSelectionOrFavoritesAsObjectCriteria()
    {
        var layerFilter = new OutlinerLayerFilterState();
        layerFilter.SelectedLayerIds.Add(Id(1));
        // Selecting layers alone does not make the layer filter active.
        Assert.False(layerFilter.IsActive);
        layerFilter.Visibility = OutlinerLayerVisibilityFilter.Off;
        layerFilter.Occupancy = OutlinerLayerOccupancyFilter.Empty;
        Assert.Equal(2, layerFilter.ActiveConditionCount);
        // Reset clears both conditions and also empties the selected layer ids.
        layerFilter.Reset();
        Assert.False(layerFilter.IsActive);
        Assert.Empty(layerFilter.SelectedLayerIds);

        var contentFilter = new OutlinerContentFilterState { FavoritesOnly = true };
        contentFilter.ObjectTypes.UnionWith(new[] { OutlinerIconKind.Curve, OutlinerIconKind.Mesh });
        Assert.Equal(3, contentFilter.ActiveConditionCount);
        contentFilter.ObjectTypes.Clear();
        // Favorites-only keeps the content filter active but is not an object criterion, and a
        // filter in this state does not preserve layer rows.
        Assert.True(contentFilter.IsActive);
        Assert.False(contentFilter.HasObjectCriteria);
        Assert.False(contentFilter.PreservesLayerRows);
    }
}
