/*
 * Tests the batch rename dialog. Answer installs a headless modal handler before the menu click
 * opens the dialog; the handler picks the mode by index, fills the text boxes in order and presses
 * Apply. Modes 0, 1 and 2 are used as format, replace and add.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class BatchRenameTests
{
    /// <summary>Answers the batch rename dialog: picks the mode, types into its text boxes in order, presses Apply.</summary>
    private static void Answer(int mode, params string[] texts) => HeadlessPlatform.ModalHandler = window =>
    {
        // The assert fails the test if the window that opens is not a Dialog<bool> with the batch
        // rename title.
        var dialog = Assert.IsAssignableFrom<Dialog<bool>>(window);
        Assert.Equal(OutlinerStrings.BatchRenameTitle, dialog.Title);
        dialog.Find<DropDown>().SelectedIndex = mode;
        var boxes = dialog.FindAll<TextBox>().ToList();
        // Texts fill the boxes in the order FindAll returns them, and there must be no more texts
        // than boxes.
        for (var i = 0; i < texts.Length; i++)
            boxes[i].Text = texts[i];
        dialog.Find<Button>(button => button.Text == OutlinerStrings.BatchRenameApply).UserClick();
    };

    [Fact]
    public void LayersGroupsAndObjectsAreRenamedInFormatReplaceAndAddModes()
    {
        using var user = new EditsUser(EditModels.SampleWithTwoGroups());
        user.Select("Parts", "Frame");
        // Format mode with "Zone" numbers the two selected layers, giving Zone.001 and Zone.002.
        Answer(0, "Zone");
        user.Menu("Frame", OutlinerStrings.BatchRename);
        Assert.NotNull(user.Layer("Zone.001"));
        Assert.NotNull(user.Layer("Zone.002"));

        user.Select("Group 01", "Group 02");
        // Replace mode turns "Group" into "Set", so Group 01 becomes Set 01.
        Answer(1, "Group", "Set");
        user.Menu("Group 02", OutlinerStrings.BatchRename);
        Assert.Equal(new[] { "Set 01", "Set 02" }, new[] { user.Doc.Groups.FindIndex(0).Name, user.Doc.Groups.FindIndex(1).Name });

        user.Select("Housing", "Polysurface.001");
        Answer(2, "_old");
        user.Menu("Housing", OutlinerStrings.BatchRename);
        Assert.Contains("  Housing_old", user.Rows);
        Assert.Contains("  Polysurface.001_old", user.Rows);

        // One undo record a rename.
        user.Host.Run("_Undo");
        Assert.Contains("  Housing", user.Rows);
        Assert.Contains("  Polysurface.001", user.Rows);
    }

    [Fact]
    public void InvalidResultsShowTheMessage()
    {
        using var user = new EditsUser();
        user.Select("Parts", "Frame");
        // Replacing Parts with Frame would give two root layers named Frame, so the message shows
        // and Parts keeps its name.
        Answer(1, "Parts", "Frame");
        user.Menu("Frame", OutlinerStrings.BatchRename);
        Assert.Equal(OutlinerStrings.BatchRenameInvalid, Assert.Single(HeadlessPlatform.Messages).Text);
        Assert.NotNull(user.Layer("Parts"));
    }
}
