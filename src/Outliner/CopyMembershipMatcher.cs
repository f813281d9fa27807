/*
 * Ranks and pairs copied objects against their sources using each candidate's group-size
 * signature, and for pairing also its MatchKey. Both public methods first drop null candidates and
 * sort by Ordinal, so ties fall back to arrival order. RankByMembership only reorders: signature
 * matches come first, then everything else. Reconcile rebuilds a source-to-copy map only when
 * sources and copies have the same count and the same number of items per combined signature.
 * Otherwise it returns a copy of the existing map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner;

internal static class CopyMembershipMatcher
{
    /// <summary>
    /// Prefer same-cardinality member groups, while degrading by arrival order when the copy
    /// command uses a different structure or intentionally duplicates extra objects.
    /// </summary>
    public static IList<Guid> RankByMembership(
        IEnumerable<CopyMembershipCandidate> candidates,
        IEnumerable<int> copiedGroupSizes)
    {
        // A null sequence behaves as empty. Ordinal sets the arrival order that every later step
        // keeps.
        var ordered = (candidates ?? Enumerable.Empty<CopyMembershipCandidate>())
            .Where(item => item != null)
            .OrderBy(item => item.Ordinal)
            .ToList();

        // Zero and negative sizes are ignored and the rest sorted, so sizes {3, 0, 2} give "2,3".
        // Group order therefore never affects a match.
        var target = Signature(copiedGroupSizes);
        var matching = ordered
            .Where(item => Signature(item.GroupSizes) == target)
            .ToList();
        // With no signature match the result is plain arrival order, not an empty list.
        if (matching.Count == 0)
            return ordered.Select(item => item.Id).ToList();

        // Matches keep their ordinal order ahead of the non-matches, so every non-null candidate
        // appears exactly once.
        return matching
            .Concat(ordered.Where(item => !matching.Contains(item)))
            .Select(item => item.Id)
            .ToList();
    }

    /// <summary>
    /// Prefer exact MatchKey and GroupSizes signatures. If either overall cardinality
    /// or a signature count differs, the existing map is returned unchanged.
    /// </summary>
    public static IDictionary<Guid, Guid> Reconcile(
        IEnumerable<CopyMembershipCandidate> sources,
        IEnumerable<CopyMembershipCandidate> copies,
        IDictionary<Guid, Guid> existingMap)
    {
        var sourceItems = (sources ?? Enumerable.Empty<CopyMembershipCandidate>())
            .Where(item => item != null)
            .OrderBy(item => item.Ordinal)
            .ToList();
        var copyItems = (copies ?? Enumerable.Empty<CopyMembershipCandidate>())
            .Where(item => item != null)
            .OrderBy(item => item.Ordinal)
            .ToList();
        // The result is a new dictionary, so the caller's map is never modified, even on the early
        // returns.
        var result = new Dictionary<Guid, Guid>(existingMap ?? new Dictionary<Guid, Guid>());

        // Empty sources or unequal totals mean no one-to-one pairing exists, so the existing map
        // is returned as it stands.
        if (sourceItems.Count == 0 || sourceItems.Count != copyItems.Count)
            return result;

        var sourceBySignature = sourceItems
            .GroupBy(CombinedSignature)
            .ToDictionary(group => group.Key, group => group.ToList());
        var copiesBySignature = copyItems
            .GroupBy(CombinedSignature)
            .ToDictionary(group => group.Key, group => group.ToList());
        // Each combined signature must appear the same number of times on both sides. Every source
        // then has exactly one copy available within its own bucket.
        if (sourceBySignature.Count != copiesBySignature.Count
            || sourceBySignature.Any(pair =>
                !copiesBySignature.TryGetValue(pair.Key, out var matching)
                || matching.Count != pair.Value.Count))
        {
            return result;
        }

        // Only current sources are keys here, so entries in the existing map for other sources are
        // dropped when reconciliation succeeds.
        var reconciled = new Dictionary<Guid, Guid>();
        foreach (var signature in sourceBySignature.OrderBy(item => item.Key))
        {
            var sourceGroup = signature.Value.OrderBy(item => item.Ordinal).ToList();
            var copyGroup = copiesBySignature[signature.Key].OrderBy(item => item.Ordinal).ToList();
            var remainingCopyIds = new HashSet<Guid>(copyGroup.Select(item => item.Id));
            foreach (var source in sourceGroup)
            {
                // An earlier pairing survives only if its copy is in the same bucket and not
                // already claimed. If two sources point to one copy, the lower ordinal keeps it.
                if (result.TryGetValue(source.Id, out var existingCopyId)
                    && remainingCopyIds.Remove(existingCopyId))
                {
                    reconciled[source.Id] = existingCopyId;
                }
            }

            var unmatchedSources = sourceGroup
                .Where(item => !reconciled.ContainsKey(item.Id))
                .ToList();
            var unusedCopies = copyGroup
                .Where(item => remainingCopyIds.Contains(item.Id))
                .ToList();
            // Leftovers pair by position in ordinal order. The counts match because each bucket
            // has equal sizes and each kept pairing removes one source and one copy.
            for (int i = 0; i < unmatchedSources.Count; i++)
                reconciled[unmatchedSources[i].Id] = unusedCopies[i].Id;
        }

        return reconciled;
    }

    /// <summary>
    /// The unit separator keeps the key and the sizes distinct, so key "a" with sizes "1,2" cannot
    /// collide with a differently split pair.
    /// </summary>
    private static string CombinedSignature(CopyMembershipCandidate item)
        => $"{item.MatchKey ?? string.Empty}\u001f{Signature(item.GroupSizes)}";

    private static string Signature(IEnumerable<int> groupSizes)
        => string.Join(",", (groupSizes ?? Enumerable.Empty<int>())
            .Where(size => size > 0)
            .OrderBy(size => size));
}
