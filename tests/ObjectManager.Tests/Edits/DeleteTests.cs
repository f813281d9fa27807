/*
 * Tests the delete toolbar button on the Workshop model: a mixed selection of layers, a group and
 * an object is removed and one undo brings it all back; the current layer Default is never
 * deleted.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class DeleteTests
{
    [Fact]
    public void DeleteRemovesSelectedObjectsGroupsAndLayersDeepestFirst()
    {
        using var user = new EditsUser(EditModels.Workshop());
        // The parent is picked before its sublayer: the sublayer must still go first.
        user.Select("Old", "Older", "Group 01", "Scrap");
        user.Click(user.ToolButton(OutlinerStrings.DeleteSelectedItems));
        // Deleting Group 01 also removed its two circles, which is why no active groups remain.
        Assert.Equal(new[] { "Default", "Kept", "  Crate" }, user.Rows);
        Assert.Equal(0, user.Doc.Groups.ActiveCount);
        // Nothing selected is left, so the button turns disabled.
        Assert.False(user.ToolButton(OutlinerStrings.DeleteSelectedItems).Enabled);

        // One undo record brings everything back.
        user.Host.Run("_Undo");
        Assert.Equal(new[] { "Default", "  Group 01", "    Circle.001", "    Circle.002", "  Scrap", "Old", "  Older", "Kept", "  Crate" }, user.Rows);
    }

    [Fact]
    public void DeleteSkipsTheCurrentLayer()
    {
        using var user = new EditsUser(EditModels.Workshop());
        var button = user.ToolButton(OutlinerStrings.DeleteSelectedItems);
        user.Select("Default");
        // With only the current layer selected, the button is disabled; adding Scrap to the
        // selection deletes Scrap alone.
        Assert.False(button.Enabled);
        user.Select("Default", "Scrap");
        user.Click(button);
        Assert.Equal(new[] { "Default", "  Group 01", "    Circle.001", "    Circle.002", "Old", "  Older", "Kept", "  Crate" }, user.Rows);
    }
}
