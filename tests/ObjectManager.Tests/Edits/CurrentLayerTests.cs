/*
 * Tests the current-layer column: clicking it makes a layer current, and a press and release on
 * different rows changes nothing.
 */
using ObjectManager.Outliner;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class CurrentLayerTests
{
    [Fact]
    public void ClickingTheCurrentColumnMakesTheLayerCurrent()
    {
        using var user = new EditsUser();
        user.ClickCell("Details", user.Column(OutlinerStrings.CurrentLayer));
        Assert.Equal("Details", user.Doc.Layers.CurrentLayer.Name);
        // The former current layer can be hidden now.
        user.ClickCell("Parts", user.Column(OutlinerStrings.Visibility));
        Assert.False(user.Layer("Parts").IsVisible);
    }

    [Fact]
    public void AReleaseOnAnotherRowSetsNothing()
    {
        using var user = new EditsUser();
        var column = user.Column(OutlinerStrings.CurrentLayer);
        // The press lands on Frame and the release on Details, so no layer becomes current and
        // Parts stays current.
        user.Tree.Press(user.Tree.CellPoint(user.RowIndex("Frame"), column));
        user.Tree.Release(user.Tree.CellPoint(user.RowIndex("Details"), column));
        user.Host.Pump();
        Assert.Equal("Parts", user.Doc.Layers.CurrentLayer.Name);
    }
}
