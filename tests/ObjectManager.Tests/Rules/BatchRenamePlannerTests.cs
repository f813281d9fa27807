/*
 * Checks the three modes of BatchRenamePlanner and its validity rule through two helpers: Rename
 * returns the proposed names from CreatePreview, and Valid passes that preview, with the same
 * options, to IsValid.
 */
using ObjectManager.Outliner;
using Xunit;

namespace ObjectManager.Tests;

public class BatchRenamePlannerTests
{
    private static string[] Rename(BatchRenameOptions options, params string[] names) =>
        BatchRenamePlanner.CreatePreview(names, options).Select(item => item.ProposedName).ToArray();

    private static bool Valid(BatchRenameOptions options, params string[] names) =>
        BatchRenamePlanner.IsValid(BatchRenamePlanner.CreatePreview(names, options), options);

    [Fact]
    public void FormatNumbersNamesFromTheStartWithPaddingSeparatorAndPlacement()
    {
        var options = new BatchRenameOptions
        {
            Mode = BatchRenameMode.Format,
            FormatText = "  Part ",
            StartNumber = 9,
            DigitCount = 2,
            Separator = "-",
        };
        // FormatText is trimmed to "Part", numbering starts at 9 with two digits, and the number
        // follows the separator: 9 gives "Part-09" and 11 gives "Part-11".
        Assert.Equal(new[] { "Part-09", "Part-10", "Part-11" }, Rename(options, "a", "b", "c"));

        options.NumberPlacement = BatchRenamePlacement.Before;
        options.Separator = null;
        // With the number placed before the text and no separator, the two parts join directly.
        Assert.Equal(new[] { "09Part", "10Part" }, Rename(options, "a", "b"));
    }

    [Fact]
    public void ReplaceSwapsEveryMatchOnceAndHonoursMatchCase()
    {
        // Matches never overlap: after "ABA" the search resumes past the whole match.
        var options = new BatchRenameOptions { Mode = BatchRenameMode.Replace, FindText = "aba", ReplacementText = "-" };
        // In "ABAbaba" the case-insensitive match "ABA" is at index 0, the search resumes at 3,
        // and "aba" matches at 4, giving "-" + "b" + "-".
        Assert.Equal(new[] { "-b-", "xyz" }, Rename(options, "ABAbaba", "xyz"));

        options.MatchCase = true;
        // With MatchCase on, only the lowercase match at index 4 is replaced.
        Assert.Equal(new[] { "ABAb-" }, Rename(options, "ABAbaba"));
    }

    [Fact]
    public void AddPutsTheTextBeforeOrAfterTheName()
    {
        var options = new BatchRenameOptions { Mode = BatchRenameMode.Add, AddedText = "_v2" };
        Assert.Equal(new[] { "Box_v2" }, Rename(options, "Box"));

        options.TextPlacement = BatchRenamePlacement.Before;
        Assert.Equal(new[] { "_v2Box" }, Rename(options, "Box"));
    }

    [Fact]
    public void IsValidRefusesMissingInputNoChangeOrBlankResults()
    {
        // Refused in turn: a blank format, an empty find text, empty added text, no names at all,
        // a find text that changes no name, and a result that is only blank.
        Assert.False(Valid(new() { Mode = BatchRenameMode.Format, FormatText = " " }, "a"));
        Assert.False(Valid(new() { Mode = BatchRenameMode.Replace, FindText = "" }, "a"));
        Assert.False(Valid(new() { Mode = BatchRenameMode.Add, AddedText = "" }, "a"));
        Assert.False(Valid(new() { Mode = BatchRenameMode.Add, AddedText = "x" }));
        Assert.False(Valid(new() { Mode = BatchRenameMode.Replace, FindText = "x", ReplacementText = "y" }, "a", "b"));
        Assert.False(Valid(new() { Mode = BatchRenameMode.Replace, FindText = "a", ReplacementText = " " }, "a", "ab"));

        // A change of letter case alone is a change, and unchanged names may ride along.
        Assert.True(Valid(new() { Mode = BatchRenameMode.Replace, FindText = "box", ReplacementText = "Box" }, "box", "Box"));
    }
}
