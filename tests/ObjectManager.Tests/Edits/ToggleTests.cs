/*
 * Tests the toggle columns: single clicks on layer, object and group rows, a press dragged down a
 * column that paints every row it passes, and the current layer refusing to be hidden or locked.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class ToggleTests
{
    [Fact]
    public void ClicksToggleLayersObjectsAndGroupSlices()
    {
        using var user = new EditsUser();
        user.ClickCell("Frame", user.Column(OutlinerStrings.Visibility));
        user.ClickCell("Details", user.Column(OutlinerStrings.NewDetailOn));
        user.ClickCell("Parts", user.Column(OutlinerStrings.ModelOn));
        user.ClickCell("Details", user.Column(OutlinerStrings.Favorite));
        user.ClickCell("Housing", user.Column(OutlinerStrings.Lock));
        // Group toggles act on the group's member objects, and a group's favourite is kept in the
        // plugin's FavoriteStore by document serial number and group id.
        user.ClickCell("Group 01", user.Column(OutlinerStrings.Favorite));
        user.ClickCell("Group 01", user.Column(OutlinerStrings.Visibility));

        Assert.False(user.Layer("Frame").IsVisible);
        Assert.False(user.Layer("Details").PerViewportIsVisibleInNewDetails);
        Assert.False(user.Layer("Parts").ModelIsVisible);
        // A layer's favourite, by contrast, is stored as a user string on the layer.
        Assert.Equal("1:true", user.Layer("Details").GetUserString(FavoriteCodec.UserStringKey));
        Assert.True(user.Object("Housing").IsLocked);
        Assert.All(user.Doc.Groups.GroupMembers(0), member => Assert.True(member.IsHidden));
        Assert.True(user.Host.Plugin.FavoriteStore.IsFavorite(user.Doc.RuntimeSerialNumber, user.Doc.Groups.FindIndex(0).Id));

        // A click is one undo record.
        user.Host.Run("_Undo");
        Assert.All(user.Doc.Groups.GroupMembers(0), member => Assert.False(member.IsHidden));
    }

    [Fact]
    public void DraggingDownAColumnPaintsEveryRowInOneUndoRecord()
    {
        using var user = new EditsUser();
        var column = user.Column(OutlinerStrings.Lock);
        // The press on Details, dragged to Housing, locks every row from Details down to Housing;
        // Polysurface.001 lies past the release point and stays unlocked.
        user.Tree.Press(user.Tree.CellPoint(user.RowIndex("Details"), column));
        user.Tree.Move(user.Tree.CellPoint(user.RowIndex("Housing"), column), MouseButtons.Primary);
        user.Tree.Release(user.Tree.CellPoint(user.RowIndex("Housing"), column));
        user.Host.Pump();
        Assert.True(user.Layer("Details").IsLocked);
        Assert.True(user.Layer("Frame").IsLocked);
        Assert.True(user.Object("Rectangle.001").IsLocked);
        Assert.True(user.Object("Housing").IsLocked);
        Assert.False(user.Object("Polysurface.001").IsLocked);

        user.Host.Run("_Undo");
        Assert.False(user.Layer("Details").IsLocked || user.Layer("Frame").IsLocked || user.Object("Housing").IsLocked);
    }

    [Fact]
    public void TheCurrentLayerIsNeitherHiddenNorLocked()
    {
        using var user = new EditsUser();
        // Parts is the current layer, so both clicks leave it visible and unlocked.
        user.ClickCell("Parts", user.Column(OutlinerStrings.Visibility));
        user.ClickCell("Parts", user.Column(OutlinerStrings.Lock));
        var parts = user.Layer("Parts");
        Assert.True(parts.IsVisible);
        Assert.False(parts.IsLocked);
    }
}
