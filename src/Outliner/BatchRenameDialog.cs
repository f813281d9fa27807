/*
 * Shows a modal rename dialog for a list of names and returns true only when Apply is pressed,
 * after which the caller reads Options for the chosen settings. Whenever a settings control
 * changes, RefreshPreview rebuilds the options from the controls and passes them with the names to
 * BatchRenamePlanner.CreatePreview. It then reloads the grid of original and proposed names and
 * enables Apply only when BatchRenamePlanner.IsValid accepts the result. RefreshMode swaps which
 * settings controls are shown. In Format mode, picking a grid row copies that row's original name
 * into the base name box, and the _refreshingPreview flag keeps the grid's own reselection from
 * feeding back into that handler.
 */
using Drawing = Eto.Drawing;
using Forms = Eto.Forms;

namespace ObjectManager.Outliner;

internal sealed class BatchRenameDialog : Forms.Dialog<bool>
{
    private readonly IList<string> _names;
    private readonly Forms.DropDown _mode;
    private readonly Forms.Panel _settingsHost;
    private readonly Forms.TreeGridView _preview;
    private readonly Forms.Button _applyButton;
    private readonly Forms.TextBox _formatText;
    private readonly Forms.NumericStepper _startNumber;
    private readonly Forms.NumericStepper _digitCount;
    private readonly Forms.DropDown _separator;
    private readonly Forms.DropDown _numberPlacement;
    private readonly Forms.TextBox _findText;
    private readonly Forms.TextBox _replacementText;
    private readonly Forms.CheckBox _matchCase;
    private readonly Forms.TextBox _addedText;
    private readonly Forms.DropDown _textPlacement;
    private string _selectedSourceName;
    private bool _refreshingPreview;

    public BatchRenameDialog(IEnumerable<string> names)
    {
        // A null sequence becomes an empty list and null entries become empty strings. The names
        // are copied into a list once, so every preview works from the same snapshot.
        _names = (names ?? Enumerable.Empty<string>()).Select(name => name ?? string.Empty).ToList();
        Title = OutlinerStrings.BatchRenameTitle;
        MinimumSize = new Drawing.Size(620, 470);
        Resizable = true;
        Padding = new Drawing.Padding(12);

        // The item order must match the BatchRenameMode values Format, Replace, Add, because the
        // selected index is cast straight to that enum.
        _mode = CreateDropDown(new[]
        {
            OutlinerStrings.BatchRenameFormat,
            OutlinerStrings.BatchRenameReplace,
            OutlinerStrings.BatchRenameAdd
        });
        // The row that starts selected is the first name, and the base name box starts with that
        // same name.
        _selectedSourceName = _names.FirstOrDefault() ?? string.Empty;
        _formatText = new Forms.TextBox { Text = _selectedSourceName };
        _startNumber = new Forms.NumericStepper { DecimalPlaces = 0, MinValue = 0, MaxValue = 999999, Value = 1 };
        _digitCount = new Forms.NumericStepper { DecimalPlaces = 0, MinValue = 1, MaxValue = 9, Value = 3 };
        // The item order must match separatorValues in CreateOptions, where the last item maps to
        // an empty separator.
        _separator = CreateDropDown(new[] { ".", "_", "-", OutlinerStrings.NoSeparator });
        _numberPlacement = CreatePlacementDropDown();
        _findText = new Forms.TextBox();
        _replacementText = new Forms.TextBox();
        _matchCase = new Forms.CheckBox { Text = OutlinerStrings.BatchRenameMatchCase };
        _addedText = new Forms.TextBox();
        _textPlacement = CreatePlacementDropDown();
        _settingsHost = new Forms.Panel();
        _preview = new Forms.TreeGridView
        {
            AllowMultipleSelection = false,
            Border = Forms.BorderType.Line,
            GridLines = Forms.GridLines.Horizontal,
            RowHeight = 23,
            ShowHeader = true
        };
        _preview.Columns.Add(new Forms.GridColumn
        {
            HeaderText = OutlinerStrings.BatchRenameOriginal,
            DataCell = new Forms.TextBoxCell(0),
            Editable = false,
            Expand = true,
            MinWidth = 180
        });
        _preview.Columns.Add(new Forms.GridColumn
        {
            HeaderText = OutlinerStrings.BatchRenameResult,
            DataCell = new Forms.TextBoxCell(1),
            Editable = false,
            Expand = true,
            MinWidth = 180
        });
        _applyButton = new Forms.Button { Text = OutlinerStrings.BatchRenameApply, Enabled = false };
        var cancel = new Forms.Button { Text = OutlinerStrings.Cancel };
        // Apply is only enabled when the current preview is valid, so a true result means Options
        // described a valid rename when it was pressed.
        _applyButton.Click += (_, _) => Close(true);
        cancel.Click += (_, _) => Close(false);
        DefaultButton = _applyButton;
        AbortButton = cancel;

        Content = new Forms.StackLayout
        {
            Orientation = Forms.Orientation.Vertical,
            HorizontalContentAlignment = Forms.HorizontalAlignment.Stretch,
            Spacing = 8,
            Items =
            {
                new Forms.StackLayout
                {
                    Orientation = Forms.Orientation.Horizontal,
                    VerticalContentAlignment = Forms.VerticalAlignment.Center,
                    Spacing = 8,
                    Items =
                    {
                        new Forms.Label { Text = OutlinerStrings.BatchRenameMode },
                        new Forms.StackLayoutItem(_mode, expand: true)
                    }
                },
                new Forms.StackLayoutItem(_settingsHost),
                new Forms.StackLayoutItem(_preview, expand: true),
                new Forms.StackLayout
                {
                    Orientation = Forms.Orientation.Horizontal,
                    HorizontalContentAlignment = Forms.HorizontalAlignment.Right,
                    Spacing = 8,
                    Items = { cancel, _applyButton }
                }
            }
        };

        // Handlers are attached only after every control exists. Each one rebuilds the preview, so
        // no change can leave the grid out of date.
        _mode.SelectedIndexChanged += (_, _) => RefreshMode();
        _preview.SelectionChanged += (_, _) => UseSelectedPreviewNameAsBase();
        _formatText.TextChanged += (_, _) => RefreshPreview();
        _startNumber.ValueChanged += (_, _) => RefreshPreview();
        _digitCount.ValueChanged += (_, _) => RefreshPreview();
        _separator.SelectedIndexChanged += (_, _) => RefreshPreview();
        _numberPlacement.SelectedIndexChanged += (_, _) => RefreshPreview();
        _findText.TextChanged += (_, _) => RefreshPreview();
        _replacementText.TextChanged += (_, _) => RefreshPreview();
        _matchCase.CheckedChanged += (_, _) => RefreshPreview();
        _addedText.TextChanged += (_, _) => RefreshPreview();
        _textPlacement.SelectedIndexChanged += (_, _) => RefreshPreview();

        // Builds the first settings panel and, through it, the first preview and Apply state.
        RefreshMode();
    }

    /// <summary>
    /// Computed from the controls on each read, so it reflects their state at the time it is read.
    /// </summary>
    public BatchRenameOptions Options => CreateOptions();

    private static Forms.DropDown CreateDropDown(IEnumerable<string> values)
    {
        return new Forms.DropDown
        {
            DataStore = (values ?? Enumerable.Empty<string>()).ToList(),
            SelectedIndex = 0
        };
    }

    /// <summary>
    /// Index 0 is After and index 1 is Before, which is the mapping GetPlacement relies on.
    /// </summary>
    private static Forms.DropDown CreatePlacementDropDown()
    {
        return CreateDropDown(new[]
        {
            OutlinerStrings.BatchRenameAfter,
            OutlinerStrings.BatchRenameBefore
        });
    }

    private void RefreshMode()
    {
        var layout = new Forms.DynamicLayout
        {
            DefaultSpacing = new Drawing.Size(8, 6)
        };
        // A missing selection (-1) is clamped to 0 and shown as Format.
        switch ((BatchRenameMode)Math.Max(0, _mode.SelectedIndex))
        {
            case BatchRenameMode.Replace:
                layout.AddRow(OutlinerStrings.BatchRenameFind, _findText);
                layout.AddRow(OutlinerStrings.BatchRenameReplacement, _replacementText);
                layout.AddRow(null, _matchCase);
                break;
            case BatchRenameMode.Add:
                layout.AddRow(OutlinerStrings.BatchRenameText, _addedText);
                layout.AddRow(OutlinerStrings.BatchRenamePlacement, _textPlacement);
                break;
            default:
                layout.AddRow(OutlinerStrings.BatchRenameBaseName, _formatText);
                layout.AddRow(OutlinerStrings.BatchRenameStartNumber, _startNumber);
                layout.AddRow(OutlinerStrings.BatchRenameDigits, _digitCount);
                layout.AddRow(OutlinerStrings.BatchRenameSeparator, _separator);
                layout.AddRow(OutlinerStrings.BatchRenamePlacement, _numberPlacement);
                break;
        }
        // Only the panel is replaced. The controls themselves are reused, so values typed in one
        // mode are still there after switching away and back.
        _settingsHost.Content = layout;
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        var options = CreateOptions();
        var preview = BatchRenamePlanner.CreatePreview(_names, options);
        var data = new Forms.TreeGridItemCollection();
        foreach (var item in preview)
        {
            data.Add(new Forms.TreeGridItem(item.OriginalName, item.ProposedName));
        }

        // Setting DataStore and SelectedItem raises SelectionChanged. The flag makes
        // UseSelectedPreviewNameAsBase ignore those events, and the finally block makes sure the
        // flag is cleared even if an exception occurs.
        _refreshingPreview = true;
        try
        {
            _preview.DataStore = data;
            // Reselects the row whose original name matches the remembered one by ordinal
            // comparison. With duplicate names the first match wins, and if nothing matches the
            // first row is used.
            var selectedRow = data.OfType<Forms.TreeGridItem>()
                .FirstOrDefault(item => string.Equals(
                    Convert.ToString(item.Values[0]),
                    _selectedSourceName,
                    StringComparison.Ordinal));
            selectedRow ??= data.OfType<Forms.TreeGridItem>().FirstOrDefault();
            if (selectedRow != null)
            {
                _selectedSourceName = Convert.ToString(selectedRow.Values[0]) ?? string.Empty;
                _preview.SelectedItem = selectedRow;
            }
        }
        finally
        {
            _refreshingPreview = false;
        }
        // Runs after the grid is updated, so Apply always follows the preview that is on screen.
        _applyButton.Enabled = BatchRenamePlanner.IsValid(preview, options);
    }

    private void UseSelectedPreviewNameAsBase()
    {
        if (_refreshingPreview)
        {
            return;
        }
        var item = _preview.SelectedItem as Forms.TreeGridItem;
        var sourceName = item?.Values is { Length: > 0 }
            ? Convert.ToString(item.Values[0]) ?? string.Empty
            : string.Empty;
        _selectedSourceName = sourceName;
        // Only Format mode takes a row as its base name. For example, picking the row for "Box"
        // sets the base name to "Box", and that TextChanged event refreshes the preview again.
        if (string.IsNullOrEmpty(sourceName) || Math.Max(0, _mode.SelectedIndex) != (int)BatchRenameMode.Format)
        {
            return;
        }
        _formatText.Text = sourceName;
        // Focusing and selecting the text lets the user type over the new base name straight away.
        _formatText.Focus();
        _formatText.SelectAll();
    }

    private BatchRenameOptions CreateOptions()
    {
        var separatorValues = new[] { ".", "_", "-", string.Empty };
        // Clamps the index to 0..3, so an index of -1 gives ".".
        var separatorIndex = Math.Max(0, Math.Min(separatorValues.Length - 1, _separator.SelectedIndex));
        return new BatchRenameOptions
        {
            Mode = (BatchRenameMode)Math.Max(0, _mode.SelectedIndex),
            FormatText = _formatText.Text,
            StartNumber = (int)Math.Round(_startNumber.Value),
            DigitCount = (int)Math.Round(_digitCount.Value),
            Separator = separatorValues[separatorIndex],
            NumberPlacement = GetPlacement(_numberPlacement),
            FindText = _findText.Text,
            ReplacementText = _replacementText.Text,
            MatchCase = _matchCase.Checked == true,
            AddedText = _addedText.Text,
            TextPlacement = GetPlacement(_textPlacement)
        };
    }

    private static BatchRenamePlacement GetPlacement(Forms.DropDown dropDown)
    {
        // Any index other than 1, including -1, means After.
        return dropDown.SelectedIndex == 1 ? BatchRenamePlacement.Before : BatchRenamePlacement.After;
    }
}
