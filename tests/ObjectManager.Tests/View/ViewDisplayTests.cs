/*
 * Exercises the display-mode popup, the live counts and the compact History toggle against the
 * sample model and a one-circle model. Rows are compared as indented text, two spaces per tree
 * level, so each expected array is the whole visible tree from top to bottom. The modes act as a
 * radio group: ticking one clears another, and ticking the active one leaves it on.
 */
using Eto.Forms;
using Eto.Headless;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace ObjectManager.Tests;

public class ViewDisplayTests
{
    [Fact]
    public void DisplayModeShowsStructureOrLayersOnly()
    {
        using var host = new PluginHost();
        var panel = host.OpenPanel(host.Open(Models.Sample()));
        var popup = ViewUser.OpenPopup(host, panel, "Displayed contents: All");
        ViewUser.Tick(host, popup, "Structure (layers and groups)");
        // Structure mode keeps layers and groups but drops objects. Layers only then drops Group
        // 01 as well.
        Assert.Equal(new[] { "Parts", "  Group 01", "  Details", "Frame" }, PluginHost.Rows(panel));
        ViewUser.Tick(host, popup, "Layers only");
        Assert.Equal(new[] { "Parts", "  Details", "Frame" }, PluginHost.Rows(panel));
        Assert.False(popup.FindAll<CheckBox>().Single(box => box.Text == "Structure (layers and groups)").Checked);
    }

    /// <summary>
    /// Runs once for each non-default mode, so document edits must refresh the counts even when
    /// object rows are hidden.
    /// </summary>
    [Theory]
    [InlineData("Structure (layers and groups)")]
    [InlineData("Layers only")]
    public void CountsFollowDocumentEditsInEveryMode(string mode)
    {
        using var host = new PluginHost();
        var panel = host.OpenPanel(host.Open(Models.Sample()));
        ViewUser.Tick(host, ViewUser.OpenPopup(host, panel, "Displayed contents: All"), mode);
        host.Run("Box");
        // Box adds one object to Parts. The Parts cell at index 17 reads 2 before this in
        // ViewTreeTests, and the label goes from 6 objects, as in ViewSearchTests, to 7.
        Assert.Equal(3, PluginHost.Row(panel, "Parts").Values[17]);
        Assert.Equal("7 objects  |  3 layers", panel.Find<Label>().Text);
    }

    [Fact]
    public void UncheckingTheActiveModeKeepsIt()
    {
        using var host = new PluginHost();
        var panel = host.OpenPanel(host.Open(Models.Sample()));
        var rows = PluginHost.Rows(panel);
        var popup = ViewUser.OpenPopup(host, panel, "Displayed contents: All");
        // All is already the active mode here, so the click that would uncheck it must leave it
        // checked and the rows unchanged.
        ViewUser.Tick(host, popup, "All");
        Assert.True(popup.FindAll<CheckBox>().Single(box => box.Text == "All").Checked);
        Assert.Equal(rows, PluginHost.Rows(panel));
    }

    [Fact]
    public void CompactHistoryStacksAnInputInsideItsResult()
    {
        using var host = new PluginHost();
        var model = new File3dm();
        model.AllLayers.Add(new Layer { Name = "Sketch" });
        model.Objects.AddCircle(new Circle(Plane.WorldXY, 5));
        var panel = host.OpenPanel(host.Open(model));
        // Selecting the circle first gives ExtrudeCrv its input curve.
        PanelGestures.Click(host, panel, "Circle.001");
        host.Run("ExtrudeCrv");
        // With compact History on, the circle is not a row on Sketch. It sits under its extrusion
        // instead.
        Assert.Equal(new[] { "Sketch", "  ExtrudeCrv.001" }, PluginHost.Rows(panel));
        PluginHost.Tree(panel).Expand(PluginHost.Row(panel, "ExtrudeCrv.001"));
        Assert.Contains("    Circle.001", PluginHost.Rows(panel));

        // A search that leaves the input out keeps it in the result's parents.
        panel.Find<SearchBox>().Text = "extrude";
        host.Pump();
        // The bracketed suffix names the referenced object's layer, and Parents (1) counts its
        // single input.
        Assert.Equal(new[] { "Sketch", "  ExtrudeCrv.001", "    Parents (1)", "      Circle.001  [Sketch]" }, PluginHost.Rows(panel));
        panel.Find<SearchBox>().Text = "";
        host.Pump();

        // The toggle turns compact History off. The circle returns as its own row on Sketch,
        // listed before the extrusion, while the expanded extrusion keeps its Parents heading.
        panel.Find<ToggleButton>().UserClick();
        host.Pump();
        Assert.Equal(new[] { "Sketch", "  Circle.001", "  ExtrudeCrv.001", "    Parents (1)", "      Circle.001  [Sketch]" }, PluginHost.Rows(panel));
    }
}
