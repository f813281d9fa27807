using ObjectManager.Outliner;
using Xunit;
using static ObjectManager.Tests.ModelFactory;

namespace ObjectManager.Tests;

public class OutlinerGroupHierarchyTests
{
    private static readonly Guid L = Id(1), M = Id(2), StrayGroup = Id(97);

    // Objects sit on layer L unless listed in onM. Each object's GroupIds mirror the group
    // members, and strayMember also lists a group missing from the group table.
    private static OutlinerGroupHierarchy Build(
        Guid[] objectIds, Guid[] onM, Guid strayMember, params (Guid Id, Guid[] Members)[] groups)
    {
        var objects = objectIds.Select(id => Object(
            id,
            onM.Contains(id) ? M : L,
            groups.Where(group => group.Members.Contains(id)).Select(group => group.Id)
                .Concat(id == strayMember ? new[] { StrayGroup } : Array.Empty<Guid>()).ToArray()));
        var model = Document(
            new[] { Layer(L, 0), Layer(M, 1) },
            objects,
            groups.Select((group, index) => Group(group.Id, index, group.Members)));
        return model.GroupHierarchy;
    }

    [Fact]
    public void GroupsNestUnderTheSmallestSupersetAndObjectsGetTheDeepestSharedGroup()
    {
        Guid a = Id(11), b = Id(12), c = Id(13), d = Id(14), e = Id(15), unknown = Id(99);
        Guid p = Id(21), q = Id(22), x = Id(23), y = Id(24), z = Id(25);
        var hierarchy = Build(
            new[] { a, b, c, d, e }, Array.Empty<Guid>(), Guid.Empty,
            (p, new[] { a, b, c, d }), (q, new[] { a, b, c }), (x, new[] { a, b }), (y, new[] { b, c }), (z, new[] { c, e }));

        Assert.Equal(new[] { p, q, x }, hierarchy.GetCanonicalGroupPath(a));
        Assert.Equal(x, hierarchy.GetCanonicalContainerId(a));
        // In two branches X and Y: the deepest group on both paths that b belongs to.
        Assert.Equal(q, hierarchy.GetCanonicalContainerId(b));
        Assert.Equal(new[] { p, q }, hierarchy.GetCanonicalGroupPath(b));
        // Y and Z share no group, so c has no canonical container.
        Assert.Equal(Guid.Empty, hierarchy.GetCanonicalContainerId(c));
        Assert.Empty(hierarchy.GetCanonicalGroupPath(c));
        Assert.Equal(new[] { p }, hierarchy.GetCanonicalGroupPath(d));
        Assert.Equal(Guid.Empty, hierarchy.GetParentGroupId(z));
        Assert.Equal(Guid.Empty, hierarchy.GetCanonicalContainerId(unknown));
        Assert.Empty(hierarchy.GetCanonicalGroupPath(unknown));

        Assert.True(hierarchy.IsAncestorOrSelf(p, x));
        Assert.True(hierarchy.IsAncestorOrSelf(x, x));
        Assert.False(hierarchy.IsAncestorOrSelf(x, p));
        Assert.False(hierarchy.IsAncestorOrSelf(z, y));
        Assert.False(hierarchy.IsAncestorOrSelf(Guid.Empty, Guid.Empty));
    }

    [Fact]
    public void CrossLayerEqualAndTiedSupersetsNeverBecomeParents()
    {
        Guid a = Id(11), b = Id(12), c = Id(13), m = Id(14), ghost = Id(98);
        Guid cross = Id(21), pair = Id(22), single = Id(23), withGhost = Id(24), equal1 = Id(25), equal2 = Id(26);
        var hierarchy = Build(
            new[] { a, b, c, m }, new[] { m }, m,
            (cross, new[] { a, b, c, m }),
            (pair, new[] { a, b }),
            // The ghost member is not an object, so this set has two members and ties with pair.
            (withGhost, new[] { a, c, ghost }),
            (single, new[] { a }),
            // Equal sets would otherwise nest into each other and form a cycle.
            (equal1, new[] { b, c }),
            (equal2, new[] { c, b }));

        foreach (Guid group in new[] { cross, pair, withGhost, single, equal1, equal2 })
            Assert.Equal(Guid.Empty, hierarchy.GetParentGroupId(group));
        // m also lists a group missing from the table; it is ignored, so cross stays the container.
        Assert.Equal(new[] { cross }, hierarchy.GetCanonicalGroupPath(m));
    }
}
