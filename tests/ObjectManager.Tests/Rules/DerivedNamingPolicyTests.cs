/*
 * Checks DerivedNamingPolicy, which resolves a name from a command's inputs, given as stages of
 * candidates that each carry a key, a root name and a display name. TracksInputs and
 * TryResolveRoot cover single-input commands and the symmetric booleans. TryResolveRelationship,
 * which Relate turns into null on failure, covers the primary and other inputs of
 * BooleanDifference, BooleanIntersection and BooleanUnion.
 */
using ObjectManager.Outliner;
using Xunit;

namespace ObjectManager.Tests;

public class DerivedNamingPolicyTests
{
    private static DerivedNamingCandidate N(string key, string root = null, string display = null) =>
        new() { Key = key, RootName = root, DisplayName = display };

    private static IList<IList<DerivedNamingCandidate>> Stages(params DerivedNamingCandidate[][] stages) =>
        stages.Select(stage => (IList<DerivedNamingCandidate>)stage.ToList()).ToList();

    private static DerivedNamingRelationship Relate(string command, IList<IList<DerivedNamingCandidate>> stages) =>
        DerivedNamingPolicy.TryResolveRelationship(command, stages, out var relationship) ? relationship : null;

    [Fact]
    public void SinglePrimaryCommandsNameAfterTheOnlyPrimaryInput()
    {
        // Command names match in any letter case: "extrude" and "pipe" are tracked, and Move is
        // not.
        Assert.True(DerivedNamingPolicy.TracksInputs("extrude"));
        Assert.False(DerivedNamingPolicy.TracksInputs("Move"));

        // Repeats of one input collapse by key, later stages are ignored, and the root is trimmed.
        Assert.True(DerivedNamingPolicy.TryResolveRoot(
            "pipe", Stages(new[] { N("a", " Rail "), N("a", "Rail") }, new[] { N("b", "Other") }), out string root));
        Assert.Equal("Rail", root);

        // Resolving fails in four cases: two different primary inputs even when one is unnamed, a
        // display name alone, no stages, and a command that is not tracked.
        Assert.False(DerivedNamingPolicy.TryResolveRoot("Pipe", Stages(new[] { N("a", "Rail"), N("b") }), out _));
        Assert.False(DerivedNamingPolicy.TryResolveRoot("Pipe", Stages(new[] { N("a", display: "Curve") }), out _));
        Assert.False(DerivedNamingPolicy.TryResolveRoot("Pipe", Stages(), out _));
        Assert.False(DerivedNamingPolicy.TryResolveRoot("Move", Stages(new[] { N("a", "Rail") }), out _));
    }

    [Fact]
    public void SymmetricBooleansNeedExactlyOneNamedInputAcrossStages()
    {
        // Named inputs are counted across both stages, and a blank root such as " " does not
        // count, so Hull is the only named input.
        Assert.True(DerivedNamingPolicy.TryResolveRoot(
            "BooleanUnion", Stages(new[] { N("a") }, new[] { N("b", "Hull"), N("c", " ") }), out string root));
        Assert.Equal("Hull", root);
        // The same key appearing in two stages counts once.
        Assert.True(DerivedNamingPolicy.TryResolveRoot(
            "BooleanUnion", Stages(new[] { N("a", "Hull") }, new[] { N("a", "Hull"), N("b") }), out _));

        // Two named inputs make the root ambiguous.
        Assert.False(DerivedNamingPolicy.TryResolveRoot(
            "BooleanIntersection", Stages(new[] { N("a", "Hull") }, new[] { N("b", "Deck") }), out _));
    }

    [Fact]
    public void DifferenceRelatesTheSingleFirstStageInputToTheOthers()
    {
        // The primary also listed as a cutter is not counted against itself.
        var one = Relate("booleandifference", Stages(
            new[] { N("a", " Body ", "Polysurface") },
            new[] { N("b", display: "Cutter"), N("a", "Body") }));
        // Root and primary name come from the trimmed root name rather than the display name, and
        // the lone cutter gives the secondary name by its display name.
        Assert.Equal(DerivedNamingRelationshipKind.Difference, one.Kind);
        Assert.Equal(("Body", "Body", "Cutter", 1), (one.RootName, one.PrimaryName, one.SecondaryName, one.AdditionalInputCount));

        // Several cutters give only a count; a primary known by display name only roots on that name.
        var many = Relate("BooleanDifference", Stages(new[] { N("a", display: "Box") }, new[] { N("c", "Pin"), N("b") }));
        Assert.Equal(("Box", "Box", "", 2), (many.RootName, many.PrimaryName, many.SecondaryName, many.AdditionalInputCount));

        // Refused: a single stage, two inputs in the first stage, a primary with no name of either
        // kind, and a primary whose only other input is itself.
        Assert.Null(Relate("BooleanDifference", Stages(new[] { N("a", "Body") })));
        Assert.Null(Relate("BooleanDifference", Stages(new[] { N("a", "Body"), N("b") }, new[] { N("c") })));
        Assert.Null(Relate("BooleanDifference", Stages(new[] { N("a") }, new[] { N("c", "Pin") })));
        Assert.Null(Relate("BooleanDifference", Stages(new[] { N("a", "Body") }, new[] { N("a", "Body") })));
    }

    [Fact]
    public void UnionAndIntersectionTakeTheFirstNamedInputAsPrimary()
    {
        var intersection = Relate("BooleanIntersection", Stages(
            new[] { N("a"), N("b", display: "Sphere") },
            new[] { N("c", "Cube") }));
        Assert.Equal(DerivedNamingRelationshipKind.Intersection, intersection.Kind);
        // The unnamed a is passed over as primary but still counted, so besides Sphere there are
        // two other inputs, a and Cube, and no single secondary name.
        Assert.Equal(("Sphere", "", 2), (intersection.PrimaryName, intersection.SecondaryName, intersection.AdditionalInputCount));

        var union = Relate("booleanunion", Stages(new[] { N("a", "Hull") }, new[] { N("b", display: "Deck") }));
        Assert.Equal(DerivedNamingRelationshipKind.Union, union.Kind);
        // The single other input gives its display name, Deck, as the secondary name.
        Assert.Equal(("Hull", "Deck", 1), (union.PrimaryName, union.SecondaryName, union.AdditionalInputCount));

        // Refused: one distinct input, no named input, and a command that is not a boolean.
        Assert.Null(Relate("BooleanUnion", Stages(new[] { N("a", "Hull") }, new[] { N("a", "Hull") })));
        Assert.Null(Relate("BooleanUnion", Stages(new[] { N("a"), N("b") })));
        Assert.Null(Relate("Pipe", Stages(new[] { N("a", "Hull"), N("b", "Deck") })));
    }
}
