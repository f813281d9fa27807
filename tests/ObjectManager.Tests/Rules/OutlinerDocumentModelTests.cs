/*
 * Checks how OutlinerDocumentModel changes after it is built, through TryAddLayer and
 * TryReplaceLayerObjects. Each refusal returns false with a reason code and leaves layers,
 * objects, groups and history untouched. An accepted replacement swaps the objects of the given
 * layers and, with optional groups keyed by group index, updates the lookup tables, history,
 * membership count and group hierarchy together.
 */
using ObjectManager.Outliner;
using Xunit;
using static ObjectManager.Tests.ModelFactory;

namespace ObjectManager.Tests;

public class OutlinerDocumentModelTests
{
    private static readonly Guid L1 = Id(1), L2 = Id(2), G = Id(10), G2 = Id(11);
    private static readonly Guid O1 = Id(21), O2 = Id(22), O3 = Id(23), O4 = Id(24);

    // Group G holds O1 (layer L1) and O2 (layer L2); O3 on L1 is in no group.
    private static OutlinerDocumentModel NewModel() => Document(
        new[] { Layer(L1, 0), Layer(L2, 1) },
        new[] { Object(O1, L1, G), Object(O2, L2, G), Object(O3, L1) },
        new[] { Group(G, 0, O1, O2) },
        new Dictionary<Guid, OutlinerHistoryModel> { [O1] = new(), [O3] = new() });

    /// <summary>
    /// Builds a replacement map that recaptures only layer L1 with the given objects.
    /// </summary>
    private static IDictionary<Guid, IList<OutlinerObjectModel>> OnL1(params OutlinerObjectModel[] objects) =>
        new Dictionary<Guid, IList<OutlinerObjectModel>> { [L1] = objects.ToList() };

    private static string AddRefusal(OutlinerDocumentModel model, OutlinerLayerModel layer)
    {
        Assert.False(model.TryAddLayer(layer, out string reason));
        return reason;
    }

    private static string ReplaceRefusal(
        OutlinerDocumentModel model,
        IDictionary<Guid, IList<OutlinerObjectModel>> replacements,
        IDictionary<int, OutlinerGroupModel> groups = null)
    {
        // A refused replacement must also report no removed ids.
        Assert.False(model.TryReplaceLayerObjects(replacements, out var removed, out string reason, groups));
        Assert.Empty(removed);
        return reason;
    }

    [Fact]
    public void TryAddLayerRefusesInvalidDuplicateAndOrphanLayers()
    {
        var model = NewModel();
        Assert.Equal("invalid-layer", AddRefusal(model, null));
        Assert.Equal("invalid-layer", AddRefusal(model, Layer(Guid.Empty, 5)));
        Assert.Equal("invalid-layer", AddRefusal(model, Layer(Id(3), -1)));
        Assert.Equal("duplicate-layer", AddRefusal(model, Layer(L1, 5)));
        // A new id at an index already in use counts as a duplicate, because L2 holds index 1.
        Assert.Equal("duplicate-layer", AddRefusal(model, Layer(Id(3), 1)));
        Assert.Equal("missing-parent-layer", AddRefusal(model, Layer(Id(3), 5, Id(99))));
        // After the six refusals the model still holds only L1 and L2.
        Assert.Equal(2, model.Layers.Count);

        var child = Layer(Id(3), 5, L1);
        Assert.True(model.TryAddLayer(child, out _));
        // An accepted layer is indexed by its index and starts with zero top-level objects. It is
        // listed under its parent and gets its own empty child list.
        Assert.Same(child, model.LayersByIndex[5]);
        Assert.Equal(0, child.TopLevelObjectCount);
        Assert.Contains(child.Id, model.ChildLayerIdsByParentId[L1]);
        Assert.Empty(model.ChildLayerIdsByParentId[child.Id]);
    }

    [Fact]
    public void TryReplaceLayerObjectsRefusesCapturesThatWouldBreakTheTables()
    {
        var model = NewModel();
        Assert.Equal("no-dirty-layers", ReplaceRefusal(model, null));
        Assert.Equal("no-dirty-layers", ReplaceRefusal(model, new Dictionary<Guid, IList<OutlinerObjectModel>>()));
        Assert.Equal("missing-layer-model", ReplaceRefusal(
            model, new Dictionary<Guid, IList<OutlinerObjectModel>> { [Id(99)] = null }));
        // Each of these captures differs from a valid L1 capture in one way: an object claiming
        // another layer, a repeated id, an empty id, or a null entry.
        Assert.Equal("invalid-layer-capture", ReplaceRefusal(model, OnL1(Object(O1, L1, G), Object(O3, L2))));
        Assert.Equal("invalid-layer-capture", ReplaceRefusal(model, OnL1(Object(O1, L1, G), Object(O3, L1), Object(O3, L1))));
        Assert.Equal("invalid-layer-capture", ReplaceRefusal(model, OnL1(Object(O1, L1, G), Object(Guid.Empty, L1))));
        Assert.Equal("invalid-layer-capture", ReplaceRefusal(model, OnL1(Object(O1, L1, G), null)));
        // O2 still exists on L2, which is not being recaptured, so its id cannot be reused on L1.
        Assert.Equal("duplicate-object-id", ReplaceRefusal(model, OnL1(Object(O1, L1, G), Object(O2, L1))));
        // Leaving O1 out drops a member of G while no replacement group is given.
        Assert.Equal("removed-group-member", ReplaceRefusal(model, OnL1(Object(O3, L1))));
        // O1 is kept here but no longer lists G, which changes its membership.
        Assert.Equal("changed-group-membership", ReplaceRefusal(model, OnL1(Object(O1, L1), Object(O3, L1))));
        // A new object O4 listing G would add a member to G without a replacement for G.
        Assert.Equal("added-group-member", ReplaceRefusal(model, OnL1(Object(O1, L1, G), Object(O3, L1), Object(O4, L1, G))));
        // Deleting G is allowed, but O1 and O2 still list it.
        Assert.Equal("unknown-proposed-group", ReplaceRefusal(
            model, OnL1(Object(O1, L1, G), Object(O3, L1)), new Dictionary<int, OutlinerGroupModel> { [0] = null }));
        // The new G leaves out O2, which still lists it from the untouched layer L2.
        Assert.Equal("incomplete-group-capture", ReplaceRefusal(
            model, OnL1(Object(O1, L1, G), Object(O3, L1)), new Dictionary<int, OutlinerGroupModel> { [0] = Group(G, 0, O1) }));

        // After all the refusals, the objects, G's members and both history entries are unchanged.
        Assert.Equal(new[] { O1, O2, O3 }, model.Objects.Select(item => item.Id));
        Assert.Equal(new[] { O1, O2 }, model.GroupsByIndex[0].MemberIds);
        Assert.Equal(2, model.HistoryByObjectId.Count);
    }

    [Fact]
    public void AcceptedReplacementUpdatesObjectsGroupsHistoryAndHierarchyTogether()
    {
        var model = NewModel();
        Assert.Equal(G, model.GroupHierarchy.GetCanonicalContainerId(O1));
        // G2 takes G's index 0 and adds O4. O2 is recaptured on L2 as well, so that every member
        // of G2 lists it.
        var regrouped = Group(G2, 0, O1, O2, O4);
        var o4 = Object(O4, L1, G2);
        var replacements = new Dictionary<Guid, IList<OutlinerObjectModel>>
        {
            [L1] = new List<OutlinerObjectModel> { Object(O1, L1, G2), o4 },
            [L2] = new List<OutlinerObjectModel> { Object(O2, L2, G2) },
        };

        Assert.True(model.TryReplaceLayerObjects(
            replacements, out var removed, out _, new Dictionary<int, OutlinerGroupModel> { [0] = regrouped }));

        // O3 was on L1 but is not in its new capture. It is reported as removed and its history
        // entry goes, while O1 keeps its entry.
        Assert.Equal(new[] { O3 }, removed);
        Assert.Equal(new[] { O1 }, model.HistoryByObjectId.Keys);
        Assert.Same(o4, model.ObjectsById[O4]);
        Assert.False(model.ObjectsById.ContainsKey(O3));
        // L1 now holds O1 and O4.
        Assert.Equal(2, model.LayersById[L1].TopLevelObjectCount);
        Assert.Equal(new[] { G2 }, model.GroupsById.Keys);
        Assert.Same(regrouped, Assert.Single(model.Groups));
        // There are three memberships: O1, O2 and O4 in G2.
        Assert.Equal(3, model.GroupMembershipCount);
        Assert.Equal(G2, model.GroupHierarchy.GetCanonicalContainerId(O4));
    }
}
