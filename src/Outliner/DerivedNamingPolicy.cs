/*
 * Decides how objects produced by modelling commands inherit names from their inputs. Inputs
 * arrive as stages of candidates, and a recipe table keyed by command name says which stage
 * supplies the name. TryResolveRoot returns a single inherited root name. TryResolveRelationship
 * describes a boolean result as a primary input plus the remaining inputs. Candidates are
 * de-duplicated by Key before any count is checked, so the same input listed twice counts once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner;

internal sealed class DerivedNamingRecipe
{
    public DerivedNamingRecipe(
        string commandName,
        DerivedNamingSourceRule sourceRule,
        int primaryStageIndex = 0)
    {
        // A null command name is stored as empty so lookups never see null.
        CommandName = commandName ?? string.Empty;
        SourceRule = sourceRule;
        PrimaryStageIndex = primaryStageIndex;
    }

    public string CommandName { get; }
    public DerivedNamingSourceRule SourceRule { get; }
    public int PrimaryStageIndex { get; }
}

internal sealed class DerivedNamingCandidate
{
    public string Key { get; set; }
    public string RootName { get; set; }
    public string DisplayName { get; set; }
}

internal sealed class DerivedNamingRelationship
{
    public DerivedNamingRelationshipKind Kind { get; set; }
    public string RootName { get; set; }
    public string PrimaryName { get; set; }
    public string SecondaryName { get; set; }
    public int AdditionalInputCount { get; set; }
}

internal static class DerivedNamingPolicy
{
    /// <summary>
    /// Lookups ignore case, so "pipe" and "Pipe" select the same recipe. Every SinglePrimary recipe
    /// reads stage 0.
    /// </summary>
    private static readonly IDictionary<string, DerivedNamingRecipe> Recipes =
        new Dictionary<string, DerivedNamingRecipe>(StringComparer.OrdinalIgnoreCase)
        {
            { "Pipe", SinglePrimary("Pipe") },
            { "Sweep1", SinglePrimary("Sweep1") },
            { "Extrude", SinglePrimary("Extrude") },
            { "ExtrudeCrv", SinglePrimary("ExtrudeCrv") },
            { "ExtrudeCrvAlongCrv", SinglePrimary("ExtrudeCrvAlongCrv") },
            { "ExtrudeSrf", SinglePrimary("ExtrudeSrf") },
            { "OffsetSrf", SinglePrimary("OffsetSrf") },
            { "Shell", SinglePrimary("Shell") },
            { "Revolve", SinglePrimary("Revolve") },
            { "QuadRemesh", SinglePrimary("QuadRemesh") },
            { "BooleanDifference", SinglePrimary("BooleanDifference") },
            // Symmetric boolean families keep a root name only when exactly one
            // distinct input across all stages carries one.
            { "BooleanUnion", new DerivedNamingRecipe("BooleanUnion", DerivedNamingSourceRule.SingleNamedInput, 0) },
            { "BooleanIntersection", new DerivedNamingRecipe("BooleanIntersection", DerivedNamingSourceRule.SingleNamedInput, 0) }
        };

    /// <summary>
    /// Blank names are rejected before the lookup, and unknown commands report false.
    /// </summary>
    public static bool TracksInputs(string commandName)
        => !string.IsNullOrWhiteSpace(commandName) && Recipes.ContainsKey(commandName);

    public static bool TryResolveRoot(
        string commandName,
        IList<IList<DerivedNamingCandidate>> stages,
        out string rootName)
    {
        rootName = string.Empty;
        if (!Recipes.TryGetValue(commandName ?? string.Empty, out var recipe))
            return false;

        var stageList = stages ?? new List<IList<DerivedNamingCandidate>>();
        IEnumerable<DerivedNamingCandidate> relevant;
        if (recipe.SourceRule == DerivedNamingSourceRule.SinglePrimary)
        {
            // An out-of-range primary stage means the command had too few stages, so no name is
            // inherited.
            if (recipe.PrimaryStageIndex < 0 || recipe.PrimaryStageIndex >= stageList.Count)
                return false;
            relevant = stageList[recipe.PrimaryStageIndex];
        }
        else
        {
            relevant = stageList.SelectMany(stage => stage ?? Enumerable.Empty<DerivedNamingCandidate>());
        }

        // A null Key groups with the empty key, so all keyless candidates collapse into one.
        // Grouping keeps first-appearance order, so the earliest occurrence wins.
        var unique = (relevant ?? Enumerable.Empty<DerivedNamingCandidate>())
            .Where(item => item != null)
            .GroupBy(item => item.Key ?? string.Empty, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        // SinglePrimary needs exactly one distinct input. For Pipe with stage 0 = [k1 "Rail"] the
        // result is "Rail", but two distinct keys in stage 0 give false.
        if (recipe.SourceRule == DerivedNamingSourceRule.SinglePrimary && unique.Count != 1)
            return false;

        var withName = unique
            .Where(item => !string.IsNullOrWhiteSpace(item.RootName))
            .ToList();
        // Exactly one named input is required. For BooleanUnion with A named "Base" and B unnamed
        // the result is "Base", while two named inputs give false.
        if (withName.Count != 1)
            return false;

        rootName = withName[0].RootName.Trim();
        // The trimmed value is non-empty, since only non-blank names reach this line.
        return rootName.Length > 0;
    }

    public static bool TryResolveRelationship(
        string commandName,
        IList<IList<DerivedNamingCandidate>> stages,
        out DerivedNamingRelationship relationship)
    {
        relationship = null;

        // Difference is asymmetric, so the first stage is treated separately from the rest.
        if (string.Equals(commandName, "BooleanDifference", StringComparison.OrdinalIgnoreCase))
            return TryResolveDifference(stages, out relationship);

        DerivedNamingRelationshipKind kind;
        if (string.Equals(commandName, "BooleanUnion", StringComparison.OrdinalIgnoreCase))
            kind = DerivedNamingRelationshipKind.Union;
        else if (string.Equals(commandName, "BooleanIntersection", StringComparison.OrdinalIgnoreCase))
            kind = DerivedNamingRelationshipKind.Intersection;
        else
            return false;

        // Union and intersection flatten all stages, so stage boundaries do not matter for them.
        var candidates = UniqueCandidates(stages == null
            ? Enumerable.Empty<DerivedNamingCandidate>()
            : stages.SelectMany(stage => stage ?? Enumerable.Empty<DerivedNamingCandidate>()));
        if (candidates.Count < 2)
            return false;

        // The primary is the first input, in stage order, with a root or display name. Earlier
        // unnamed inputs fall into the remaining list.
        var primary = candidates.FirstOrDefault(HasUsableName);
        if (primary == null)
            return false;

        // For inputs A (named), B and C, the remaining list is B and C, so AdditionalInputCount is
        // 2 and SecondaryName stays empty.
        var remaining = candidates.Where(item => !ReferenceEquals(item, primary)).ToList();
        relationship = CreateRelationship(kind, primary, remaining);
        return relationship != null;
    }

    private static bool TryResolveDifference(
        IList<IList<DerivedNamingCandidate>> stages,
        out DerivedNamingRelationship relationship)
    {
        relationship = null;
        // A difference needs a base stage and at least one stage to subtract.
        if (stages == null || stages.Count < 2)
            return false;

        var primaryStage = UniqueCandidates(stages[0]);
        if (primaryStage.Count != 1 || !HasUsableName(primaryStage[0]))
            return false;

        // The base input is removed from the later stages, so subtracting an object from itself
        // yields no relationship.
        var primaryKey = primaryStage[0].Key;
        var remaining = UniqueCandidates(stages.Skip(1).SelectMany(stage => stage ?? Enumerable.Empty<DerivedNamingCandidate>()))
            .Where(item => !string.Equals(item.Key, primaryKey, StringComparison.Ordinal))
            .ToList();
        if (remaining.Count == 0)
            return false;

        relationship = CreateRelationship(DerivedNamingRelationshipKind.Difference, primaryStage[0], remaining);
        return relationship != null;
    }

    private static DerivedNamingRelationship CreateRelationship(
        DerivedNamingRelationshipKind kind,
        DerivedNamingCandidate primary,
        IList<DerivedNamingCandidate> remaining)
    {
        string primaryName = CandidateName(primary);
        // Returning null here makes both callers report false.
        if (string.IsNullOrWhiteSpace(primaryName) || remaining == null || remaining.Count == 0)
            return null;

        // A secondary name is filled only for a single remaining input. With several, callers see
        // only the count.
        string secondaryName = remaining.Count == 1 ? CandidateName(remaining[0]) : string.Empty;
        return new DerivedNamingRelationship
        {
            Kind = kind,
            RootName = !string.IsNullOrWhiteSpace(primary.RootName) ? primary.RootName.Trim() : primaryName,
            PrimaryName = primaryName,
            SecondaryName = secondaryName,
            AdditionalInputCount = remaining.Count
        };
    }

    /// <summary>
    /// Deduplication uses the ordinal Key comparison, so keys differing only in case stay separate.
    /// </summary>
    private static IList<DerivedNamingCandidate> UniqueCandidates(
        IEnumerable<DerivedNamingCandidate> candidates)
    {
        return (candidates ?? Enumerable.Empty<DerivedNamingCandidate>())
            .Where(item => item != null)
            .GroupBy(item => item.Key ?? string.Empty, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
    }

    private static bool HasUsableName(DerivedNamingCandidate candidate)
    {
        return !string.IsNullOrWhiteSpace(CandidateName(candidate));
    }

    /// <summary>
    /// RootName takes precedence over DisplayName. Both are trimmed, and a null candidate yields an
    /// empty name.
    /// </summary>
    private static string CandidateName(DerivedNamingCandidate candidate)
    {
        if (candidate == null)
            return string.Empty;

        if (!string.IsNullOrWhiteSpace(candidate.RootName))
            return candidate.RootName.Trim();

        return (candidate.DisplayName ?? string.Empty).Trim();
    }

    private static DerivedNamingRecipe SinglePrimary(string commandName)
        => new DerivedNamingRecipe(commandName, DerivedNamingSourceRule.SinglePrimary, 0);
}
