/*
 * Tests inline rename of a layer, an object and a group; blank names revert without a message,
 * while names that clash show the matching message.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class RenameTests
{
    [Fact]
    public void LayerObjectAndGroupAreRenamedInline()
    {
        using var user = new EditsUser();
        user.DoubleClick("Frame");
        user.Type("Chassis");
        Assert.NotNull(user.Layer("Chassis"));

        user.Select("Housing");
        // Enter on the selected row opens the inline editor, as a double-click does.
        user.Tree.PressKey(Keys.Enter);
        user.Host.Pump();
        user.Type("Shell");
        Assert.Equal("Shell", user.Object("Shell").Attributes.Name);

        user.DoubleClick("Group 01");
        user.Type("Wheels");
        Assert.Equal("Wheels", user.Doc.Groups.FindIndex(0).Name);
        Assert.Contains("  Wheels", user.Rows);

        // Undo takes back only the last rename, the group's.
        user.Host.Run("_Undo");
        Assert.Equal("  Group 01", user.Rows[1]);
    }

    [Fact]
    public void BlankNamesRevertAndDuplicateSiblingNamesShowTheMessage()
    {
        using var user = new EditsUser(EditModels.SampleWithTwoGroups());
        user.DoubleClick("Frame");
        // A name of only spaces, like an empty one, keeps the old name and shows no message.
        user.Type("  ");
        user.DoubleClick("Housing");
        user.Type("");
        Assert.Contains("Frame", user.Rows);
        Assert.Contains("  Housing", user.Rows);
        Assert.Empty(HeadlessPlatform.Messages);

        user.DoubleClick("Frame");
        // "parts" clashes with the root layer Parts despite the case, and "Group 01" clashes with
        // the other group's name.
        user.Type("parts");
        user.DoubleClick("Group 02");
        user.Type("Group 01");
        Assert.Equal(new[] { OutlinerStrings.InvalidLayerName, OutlinerStrings.InvalidGroupName }, HeadlessPlatform.Messages.Select(message => message.Text));
        Assert.Contains("Frame", user.Rows);
        Assert.Contains("  Group 02", user.Rows);
    }
}
