/*
 * Checks CopyMembershipMatcher. RankByMembership orders candidate ids by their group sizes, and
 * Reconcile repairs a map from source ids to copy ids within sets of candidates that share a match
 * key and group sizes. M builds a candidate from an id, an ordinal, a key and group sizes.
 */
using ObjectManager.Outliner;
using Xunit;
using static ObjectManager.Tests.ModelFactory;

namespace ObjectManager.Tests;

public class CopyMembershipMatcherTests
{
    private static CopyMembershipCandidate M(Guid id, int ordinal, string key = "", params int[] sizes) =>
        new() { Id = id, Ordinal = ordinal, MatchKey = key, GroupSizes = sizes };

    [Fact]
    public void RankPutsTheSameGroupShapeFirstThenTheRestByOrdinal()
    {
        Guid a = Id(1), b = Id(2), c = Id(3), d = Id(4);
        var candidates = new[] { M(a, 2, "", 3), M(b, 0, "", 1), M(c, 3, "", 3, 1, 0), M(d, 1, "", 1, 3), null };

        // c and d match {3, 1, -2} once the order of the sizes and the zero or negative entries
        // are set aside, and they come first by ordinal: d (1), then c (3). b (0) and a (2)
        // follow, and the null is dropped. With {5} nothing matches, so all candidates go by
        // ordinal.
        Assert.Equal(new[] { d, c, b, a }, CopyMembershipMatcher.RankByMembership(candidates, new[] { 3, 1, -2 }));
        Assert.Equal(new[] { b, d, a, c }, CopyMembershipMatcher.RankByMembership(candidates, new[] { 5 }));
    }

    [Fact]
    public void ReconcileKeepsValidPairsAndFillsTheRestWithinEachSignature()
    {
        Guid s1 = Id(1), s2 = Id(2), s3 = Id(3), c1 = Id(11), c2 = Id(12), c3 = Id(13), other = Id(99);
        var sources = new[] { M(s1, 0, "a", 2), M(s2, 1, "a", 2), M(s3, 2, "b") };
        var copies = new[] { M(c1, 0, "b"), M(c2, 1, "a", 2), M(c3, 2, "a", 2) };
        // s1 and s2 both claim c3, s3 points at a copy of the wrong shape, and other is outside the set.
        var existing = new Dictionary<Guid, Guid> { [s1] = c3, [s2] = c3, [s3] = c2, [other] = other };

        var reconciled = CopyMembershipMatcher.Reconcile(sources, copies, existing);

        // s1 keeps c3, s2 takes c2 as the remaining copy with key "a" and size 2, and s3's pairing
        // of the wrong shape gives way to c1, the only copy keyed "b"; the entry for other is
        // dropped.
        Assert.Equal(new Dictionary<Guid, Guid> { [s1] = c3, [s2] = c2, [s3] = c1 }, reconciled);
    }

    [Fact]
    public void ReconcileReturnsTheExistingMapWhenTheShapesDiffer()
    {
        Guid x1 = Id(1), x2 = Id(2), y1 = Id(3), c1 = Id(11), c2 = Id(12), c3 = Id(13);
        var existing = new Dictionary<Guid, Guid> { [x1] = Id(99) };

        Assert.Equal(existing, CopyMembershipMatcher.Reconcile(new CopyMembershipCandidate[0], new CopyMembershipCandidate[0], existing));
        // One source against two copies: the counts differ, so the existing map comes back.
        Assert.Equal(existing, CopyMembershipMatcher.Reconcile(new[] { M(x1, 0) }, new[] { M(c1, 0), M(c2, 1) }, existing));
        // Key "a" with a group of 1 must not run together with key "a1" and no group.
        Assert.Equal(existing, CopyMembershipMatcher.Reconcile(new[] { M(x1, 0, "a", 1) }, new[] { M(c1, 0, "a1") }, existing));
        // Two x and one y against one x and two y: the totals agree but the counts per signature
        // do not.
        Assert.Equal(existing, CopyMembershipMatcher.Reconcile(
            new[] { M(x1, 0, "x"), M(x2, 1, "x"), M(y1, 2, "y") },
            new[] { M(c1, 0, "x"), M(c2, 1, "y"), M(c3, 2, "y") },
            existing));
    }
}
