/*
 * Checks the History section a selected object gains in the tree: a result lists its input under
 * Parents, and an input lists its result under Children. Extruded builds the shared starting state
 * that these tests and the reference tests use. Rows are read by slicing the indented text list,
 * so each expected slice depends on the sample's row order.
 */
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class ViewHistoryTests
{
    /// <summary>Sample model, compact History off, Rectangle.001 extruded (ExtrudeCrv.001 on Parts), the selection cleared.</summary>
    internal static ObjectOutlinerPanel Extruded(PluginHost host, out Rhino.RhinoDoc doc)
    {
        doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        // The toggle turns compact History off, so the input keeps its own row instead of moving
        // under its result.
        panel.Find<ToggleButton>().UserClick();
        PanelGestures.Click(host, panel, "Rectangle.001");
        Assert.True(host.Run("ExtrudeCrv"));
        // Clearing the selection lets each test choose which object shows its history.
        doc.Objects.UnselectAll();
        host.Pump();
        return panel;
    }

    [Fact]
    public void SelectedObjectShowsItsHistoryParentsAndChildren()
    {
        using var host = new PluginHost();
        var panel = Extruded(host, out _);
        var tree = PluginHost.Tree(panel);
        PanelGestures.Click(host, panel, "ExtrudeCrv.001");
        tree.Expand(PluginHost.Row(panel, "ExtrudeCrv.001"));
        // Skip(4) passes Parts, Group 01 and its two circles; the extrusion lands on Parts, ahead
        // of Details.
        Assert.Equal(new[] { "  ExtrudeCrv.001", "    Parents (1)", "      Rectangle.001  [Details]", "  Details" }, PluginHost.Rows(panel).Skip(4).Take(4));

        PanelGestures.Click(host, panel, "Rectangle.001");
        tree.Expand(PluginHost.Row(panel, "Rectangle.001"));
        // Once the rectangle is selected and expanded, the row right after it is a Children
        // heading that points to the extrusion on Parts.
        Assert.Equal(new[] { "    Rectangle.001", "      Children (1)", "        ExtrudeCrv.001  [Parts]", "Frame" }, PluginHost.Rows(panel).Skip(8).Take(4));
    }

    [Fact]
    public void HistoryIsReadOnlyForASingleSelectedObject()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        panel.Find<ToggleButton>().UserClick();
        PanelGestures.Click(host, panel, "Rectangle.001");
        // The Ctrl-click adds Circle.001, so the extrusion runs with two selected inputs.
        PanelGestures.Click(host, panel, "Circle.001", modifiers: Keys.Control);
        Assert.True(host.Run("ExtrudeCrv"));
        Assert.Equal(2, ViewUser.SelectedIds(doc).Count);
        // With two objects selected, Rectangle.001 offers no expander.
        Assert.False(PluginHost.Row(panel, "Rectangle.001").Expandable);

        PanelGestures.Click(host, panel, "Rectangle.001");
        // Clicking the rectangle alone makes it the single selection, and it becomes expandable.
        Assert.True(PluginHost.Row(panel, "Rectangle.001").Expandable);
    }

    [Fact]
    public void AnInputSelectedBeforeALaterExtrusionShowsItsChildren()
    {
        using var host = new PluginHost();
        // Starts from the BackgroundTests model, where the Part row is extruded first, so the
        // rectangle's extrusion comes second.
        var doc = host.Open(BackgroundTests.SampleWithNamedCurve());
        var panel = host.OpenPanel(doc);
        panel.Find<ToggleButton>().UserClick();
        PanelGestures.Click(host, panel, "Part");
        Assert.True(host.Run("ExtrudeCrv"));
        PanelGestures.Click(host, panel, "Rectangle.001");
        Assert.True(host.Run("ExtrudeCrv"));

        PanelGestures.Click(host, panel, "Rectangle.001");
        PluginHost.Tree(panel).Expand(PluginHost.Row(panel, "Rectangle.001"));
        var rows = PluginHost.Rows(panel);
        // The slice starts right after the rectangle's row and expects exactly one child under its
        // Children heading.
        Assert.Equal(new[] { "      Children (1)", "        ExtrudeCrv.001  [Parts]" }, rows.Skip(rows.IndexOf("    Rectangle.001") + 1).Take(2));
    }
}
