/*
 * Pairs expected copy groups with actual candidate groups whose member id sets are exactly equal.
 * Entries that are null or have no members are dropped. The expectations are sorted by BatchIndex,
 * then preserved ones first, then SourceGroupIndex. Candidates are visited in GroupIndex order,
 * and each one claims the first remaining expectation with the same ids. A claimed expectation is
 * removed, so each is matched at most once. Candidates and expectations left without a partner are
 * simply absent from the result.
 */
namespace ObjectManager.Outliner;

internal sealed class CopyGroupExpectation
{
    public string Key { get; set; }
    public int SourceGroupIndex { get; set; }
    public int BatchIndex { get; set; }
    public bool Preserve { get; set; }
    public IReadOnlyCollection<Guid> MemberIds { get; set; } = Array.Empty<Guid>();
}

internal sealed class CopyGroupCandidate
{
    public int GroupIndex { get; set; }
    public IReadOnlyCollection<Guid> MemberIds { get; set; } = Array.Empty<Guid>();
}

internal sealed class CopyGroupMatch
{
    public CopyGroupExpectation Expectation { get; set; }
    public CopyGroupCandidate Candidate { get; set; }
}

internal static class CopyGroupMatcher
{
    public static IList<CopyGroupMatch> Match(
        IEnumerable<CopyGroupExpectation> expectations,
        IEnumerable<CopyGroupCandidate> candidates)
    {
        var remaining = (expectations ?? Enumerable.Empty<CopyGroupExpectation>())
            .Where(item => item != null && item.MemberIds != null && item.MemberIds.Count > 0)
            .OrderBy(item => item.BatchIndex)
            .ThenByDescending(item => item.Preserve)
            .ThenBy(item => item.SourceGroupIndex)
            .ToList();
        var result = new List<CopyGroupMatch>();

        foreach (var candidate in (candidates ?? Enumerable.Empty<CopyGroupCandidate>())
            .Where(item => item != null && item.MemberIds != null && item.MemberIds.Count > 0)
            .OrderBy(item => item.GroupIndex))
        {
            var candidateIds = new HashSet<Guid>(candidate.MemberIds);
            // SetEquals ignores order and duplicate ids, so only the set of members decides a
            // match. The sort order decides which expectation wins when several have the same set.
            var expectation = remaining.FirstOrDefault(item => candidateIds.SetEquals(item.MemberIds));
            if (expectation == null)
            {
                continue;
            }
            result.Add(new CopyGroupMatch { Expectation = expectation, Candidate = candidate });
            // Removing the claimed expectation means a later candidate with the same members can
            // only match another expectation with that set.
            remaining.Remove(expectation);
        }
        return result;
    }
}

internal sealed class CopyMembershipCandidate
{
    public Guid Id { get; set; }
    public int Ordinal { get; set; }
    public string MatchKey { get; set; } = string.Empty;
    public IReadOnlyCollection<int> GroupSizes { get; set; } = Array.Empty<int>();
}
