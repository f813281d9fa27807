/*
 * Checks how CopyGroupMatcher.Match pairs candidate groups with expected groups; Pairs reduces
 * each match to the candidate's group index and the expectation's key.
 */
using ObjectManager.Outliner;
using Xunit;
using static ObjectManager.Tests.ModelFactory;

namespace ObjectManager.Tests;

public class CopyGroupMatcherTests
{
    private static readonly Guid A = Id(1), B = Id(2), C = Id(3);

    private static CopyGroupExpectation Expect(string key, int batch, bool preserve, int source, params Guid[] members) =>
        new() { Key = key, BatchIndex = batch, Preserve = preserve, SourceGroupIndex = source, MemberIds = members };

    private static CopyGroupCandidate Candidate(int index, params Guid[] members) =>
        new() { GroupIndex = index, MemberIds = members };

    private static IEnumerable<(int, string)> Pairs(IEnumerable<CopyGroupMatch> matches) =>
        matches.Select(match => (match.Candidate.GroupIndex, match.Expectation.Key));

    [Fact]
    public void CandidatesInIndexOrderTakeExpectationsByBatchThenPreserveThenSourceIndex()
    {
        var expectations = new[]
        {
            Expect("batch1", 1, true, 0, A, B),
            Expect("source2", 0, false, 2, A, B, A),
            Expect("source1", 0, false, 1, B, A),
            Expect("preserved", 0, true, 3, A, B),
        };
        var candidates = new[] { Candidate(7, A, B), Candidate(5, B, A), Candidate(9, A, B), Candidate(8, A, B) };

        // Candidates are taken in group index order 5, 7, 8, 9. Batch 0 comes before batch 1, and
        // within batch 0 the preserved expectation comes before source indexes 1 and then 2.
        // Member order and repeats, such as A, B, A, do not matter.
        Assert.Equal(
            new[] { (5, "preserved"), (7, "source1"), (8, "source2"), (9, "batch1") },
            Pairs(CopyGroupMatcher.Match(expectations, candidates)));
    }

    [Fact]
    public void OnlyExactNonEmptyMemberSetsPairAndEachExpectationOnce()
    {
        var expectations = new[] { Expect("pair", 0, false, 0, A, B), Expect("empty", 0, false, 1), null };
        var candidates = new[] { Candidate(0), Candidate(1, A), Candidate(2, A, B, C), Candidate(3, A, B), Candidate(4, A, B), null };

        // Empty sets on either side, the subset {A} and the superset {A, B, C} do not pair, and
        // nulls are skipped; candidate 4 gets nothing because "pair" already went to candidate 3.
        Assert.Equal(new[] { (3, "pair") }, Pairs(CopyGroupMatcher.Match(expectations, candidates)));
    }
}
