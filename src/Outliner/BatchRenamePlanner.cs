/*
 * Computes proposed names for a batch rename without side effects. CreatePreview pairs each source
 * name with a new name built by CreateName from its position and the options. CreateName builds a
 * numbered name in Format mode, substitutes text in Replace mode, or prefixes or suffixes text in
 * Add mode. IsValid accepts a preview only when the mode's input is present, at least one name
 * changes and no proposed name is blank.
 */
using System.Globalization;
using System.Text;

namespace ObjectManager.Outliner;

internal enum BatchRenameMode
{
    Format,
    Replace,
    Add
}

internal enum BatchRenamePlacement
{
    Before,
    After
}

internal sealed class BatchRenameOptions
{
    public BatchRenameMode Mode { get; set; }
    public string FormatText { get; set; } = string.Empty;
    public int StartNumber { get; set; } = 1;
    public int DigitCount { get; set; } = 3;
    public string Separator { get; set; } = ".";
    public BatchRenamePlacement NumberPlacement { get; set; } = BatchRenamePlacement.After;
    public string FindText { get; set; } = string.Empty;
    public string ReplacementText { get; set; } = string.Empty;
    public bool MatchCase { get; set; }
    public string AddedText { get; set; } = string.Empty;
    public BatchRenamePlacement TextPlacement { get; set; } = BatchRenamePlacement.After;
}

internal sealed class BatchRenamePreview
{
    public BatchRenamePreview(string originalName, string proposedName)
    {
        OriginalName = originalName ?? string.Empty;
        ProposedName = proposedName ?? string.Empty;
    }

    public string OriginalName { get; }
    public string ProposedName { get; }
    /// <summary>
    /// The comparison is ordinal, so a change of case alone counts as a change.
    /// </summary>
    public bool Changed => !string.Equals(OriginalName, ProposedName, StringComparison.Ordinal);
}

internal static class BatchRenamePlanner
{
    public static IList<BatchRenamePreview> CreatePreview(IEnumerable<string> names, BatchRenameOptions options)
    {
        // Null options fall back to defaults: Format mode, start 1, 3 digits, "." separator,
        // number after the base name.
        options = options ?? new BatchRenameOptions();
        var sourceNames = (names ?? Enumerable.Empty<string>())
            .Select(name => name ?? string.Empty)
            .ToList();
        var preview = new List<BatchRenamePreview>(sourceNames.Count);
        for (var index = 0; index < sourceNames.Count; index++)
        {
            // The position index feeds the Format numbering, so the number follows list order and
            // not the names.
            preview.Add(new BatchRenamePreview(sourceNames[index], CreateName(sourceNames[index], index, options)));
        }
        return preview;
    }

    public static bool IsValid(IEnumerable<BatchRenamePreview> preview, BatchRenameOptions options)
    {
        options = options ?? new BatchRenameOptions();
        // Format needs a base name that is not just whitespace. Replace and Add only need a
        // non-empty string, so whitespace alone is accepted there.
        if (options.Mode == BatchRenameMode.Format && string.IsNullOrWhiteSpace(options.FormatText))
        {
            return false;
        }
        if (options.Mode == BatchRenameMode.Replace && string.IsNullOrEmpty(options.FindText))
        {
            return false;
        }
        if (options.Mode == BatchRenameMode.Add && string.IsNullOrEmpty(options.AddedText))
        {
            return false;
        }
        var items = (preview ?? Enumerable.Empty<BatchRenamePreview>()).ToList();
        // An empty list is invalid, as is a rename that changes nothing or leaves any name blank
        // or all whitespace.
        return items.Count > 0
            && items.Any(item => item.Changed)
            && items.All(item => !string.IsNullOrWhiteSpace(item.ProposedName));
    }

    private static string CreateName(string originalName, int index, BatchRenameOptions options)
    {
        switch (options.Mode)
        {
            case BatchRenameMode.Replace:
                return Replace(originalName, options.FindText, options.ReplacementText, options.MatchCase);
            case BatchRenameMode.Add:
                return options.TextPlacement == BatchRenamePlacement.Before
                    ? (options.AddedText ?? string.Empty) + originalName
                    : originalName + (options.AddedText ?? string.Empty);
            default:
                // A format string of zeros pads the number to the given width. For example, start
                // 1, index 4 and width 3 give "005", while a longer number such as 1234 keeps all
                // its digits. Negative results are clamped to 0.
                var width = Math.Max(1, options.DigitCount);
                var number = Math.Max(0, options.StartNumber + index)
                    .ToString(new string('0', width), CultureInfo.InvariantCulture);
                var separator = options.Separator ?? string.Empty;
                var baseName = options.FormatText?.Trim() ?? string.Empty;
                // With base "Box" and separator ".", After gives "Box.005" and Before gives
                // "005.Box". The base name is trimmed first, but the separator is not.
                return options.NumberPlacement == BatchRenamePlacement.Before
                    ? number + separator + baseName
                    : baseName + separator + number;
        }
    }

    private static string Replace(string source, string find, string replacement, bool matchCase)
    {
        source = source ?? string.Empty;
        find = find ?? string.Empty;
        replacement = replacement ?? string.Empty;
        // An empty search string leaves the name unchanged.
        if (find.Length == 0)
        {
            return source;
        }
        if (matchCase)
        {
            // string.Replace with string arguments compares ordinally, so this path is
            // case-sensitive.
            return source.Replace(find, replacement);
        }
        var result = new StringBuilder(source.Length);
        var offset = 0;
        // Scans for matches using current-culture, case-insensitive comparison, copying the text
        // between matches. Matches never overlap, and inserted text is never searched again. For
        // example, "BoxBOX" with find "box" and replacement "Cube" gives "CubeCube".
        while (offset < source.Length)
        {
            var found = source.IndexOf(find, offset, StringComparison.CurrentCultureIgnoreCase);
            if (found < 0)
            {
                result.Append(source, offset, source.Length - offset);
                break;
            }
            result.Append(source, offset, found - offset);
            result.Append(replacement);
            offset = found + find.Length;
        }
        return result.ToString();
    }
}
