/*
 * Tests grouping selected objects and ungrouping a group through the context menu, and checks that
 * a single selected object gets no grouping item.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class GroupTests
{
    [Fact]
    public void SelectedObjectsAreGroupedAndAGroupIsUngrouped()
    {
        using var user = new EditsUser();
        user.Select("Housing", "Polysurface.001");
        user.Menu("Housing", OutlinerStrings.GroupSelectedObjects);
        // Skip(6) jumps past the rows of Parts to Frame; the new group is named "Group 1", unlike
        // the model's "Group 01".
        Assert.Equal(new[] { "Frame", "  Group 1", "    Housing", "    Polysurface.001", "  Bolt.001" }, user.Rows.Skip(6));
        Assert.Equal(2, user.Doc.Groups.GroupMembers(user.Doc.Groups.FindName("Group 1").Index).Length);

        // Ungrouping Group 01 puts its circles directly under Parts and leaves group index 0 with
        // no members.
        user.Menu("Group 01", OutlinerStrings.Ungroup);
        Assert.Equal(new[] { "Parts", "  Circle.001", "  Circle.002", "  Details" }, user.Rows.Take(4));
        Assert.Empty(user.Doc.Groups.GroupMembers(0));

        user.Host.Run("_Undo");
        Assert.Equal("  Group 01", user.Rows[1]);
    }

    [Fact]
    public void OneObjectOffersNoGrouping()
    {
        using var user = new EditsUser();
        user.Select("Housing");
        // The right-click opens the menu without choosing an item, so its items can be looked up.
        user.Tree.ClickAt(user.Tree.CellPoint(user.RowIndex("Housing"), user.NameColumn), MouseButtons.Alternate);
        Assert.NotNull(HeadlessUser.FindMenuItem(OutlinerStrings.Rename));
        Assert.Null(HeadlessUser.FindMenuItem(OutlinerStrings.GroupSelectedObjects));
    }
}
