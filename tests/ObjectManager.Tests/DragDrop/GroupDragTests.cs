/*
 * Tests dragging group rows in the outliner: a model with nested groups is built in memory and
 * opened in a headless host, drops are played through DragUser, and the rows are compared as text
 * after each drop. The first test chains its drops, so each expected string starts from the layout
 * the previous drop left. The second test checks which group drops are refused, first with nothing
 * selected and then with two groups selected together.
 */
using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace ObjectManager.Tests;

public class GroupDragTests
{
    /// <summary>Layer Parts: groups 1 and 2 of two circles each, group 3 of three circles holding group 4 of two of
    /// them; layer Frame with one circle.</summary>
    static File3dm Groups()
    {
        var model = new File3dm();
        model.AllLayers.Add(new Layer { Name = "Parts" });
        model.AllLayers.Add(new Layer { Name = "Frame" });
        // Each circle takes the next x, so the circles sit 10 units apart along X, at 0, 10, 20
        // and so on up to 70.
        var x = 0;
        void Circle(string layer, params int[] groups)
        {
            var attributes = new ObjectAttributes { LayerIndex = model.AllLayers.FindName(layer, Guid.Empty).Index };
            foreach (var group in groups)
                attributes.AddToGroup(group);
            model.Objects.AddCircle(new Circle(new Point3d(10 * x++, 0, 0), 2), attributes);
        }
        // AddToGroup takes zero-based indices, so group index 2 is the summary's group 3 and index
        // 3 is its group 4.
        for (var i = 0; i < 4; i++)
            model.AllGroups.AddGroup();
        Circle("Parts", 0); Circle("Parts", 0);
        Circle("Parts", 1); Circle("Parts", 1);
        // The first two circles join indices 2 and 3, which nests group 4 inside group 3; the
        // third circle joins group 3 alone.
        Circle("Parts", 2, 3); Circle("Parts", 2, 3); Circle("Parts", 2);
        Circle("Frame");
        return model;
    }

    /// <summary>
    /// Replacing the four-space form first keeps deeper indentation readable: "      Circle.005"
    /// under Group 04 becomes "  .005", while "    Circle.001" becomes ".001".
    /// </summary>
    static string Rows(ObjectOutlinerPanel panel) => string.Join("|", PluginHost.Rows(panel)).Replace("    Circle", "").Replace("  Circle", "");

    [Fact]
    public void DraggingGroupsReordersNestsUnparentsAndMovesThemToALayer()
    {
        using var host = new PluginHost();
        var doc = host.Open(Groups());
        var panel = host.OpenPanel(doc);
        var tree = PluginHost.Tree(panel);

        // Before places Group 02 above Group 01 as its sibling, and the undo that follows puts
        // back the model's order.
        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Group 02", "Group 01", DragUser.Before));
        Assert.Equal("Parts|  Group 02|.003|.004|  Group 01|.001|.002|  Group 03|    Group 04|  .005|  .006|.007|Frame|.008", Rows(panel));
        Assert.True(host.Run("_Undo"));
        Assert.Equal("Parts|  Group 01|.001|.002|  Group 02|.003|.004|  Group 03|    Group 04|  .005|  .006|.007|Frame|.008", Rows(panel));

        // A drop with no position nests Group 01 inside Group 02 together with its circles.
        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Group 01", "Group 02"));
        Assert.Equal("Parts|  Group 02|    Group 01|  .001|  .002|.003|.004|  Group 03|    Group 04|  .005|  .006|.007|Frame|.008", Rows(panel));

        // Dropping Group 04 on the layer takes it out of Group 03, so Group 03 keeps only .007 and
        // Group 04 sits at the layer's top level.
        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Group 04", "Parts"));
        Assert.Equal("Parts|  Group 02|    Group 01|  .001|  .002|.003|.004|  Group 03|.007|  Group 04|.005|.006|Frame|.008", Rows(panel));

        tree.ClickAt(DragUser.At(panel, "Group 03"));
        // The Control-click adds Group 04 to the selection, so the drop onto Frame moves both
        // groups together.
        tree.ClickAt(DragUser.At(panel, "Group 04"), MouseButtons.Primary, Keys.Control);
        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Group 04", "Frame"));
        Assert.Equal("Parts|  Group 02|    Group 01|  .001|  .002|.003|.004|Frame|  Group 03|.007|  Group 04|.005|.006|.008", Rows(panel));
    }

    [Fact]
    public void GroupDropsIntoThemselvesAcrossParentsOrOfSeveralSlicesIntoOneAreRefused()
    {
        using var host = new PluginHost();
        var doc = host.Open(Groups());
        var panel = host.OpenPanel(doc);
        // A group can't go into its own nested group, nor into the group that holds it.
        Assert.False(DragUser.Accepts(panel, "Group 03", "Group 04"));
        Assert.False(DragUser.Accepts(panel, "Group 04", "Group 03"));
        Assert.False(DragUser.Accepts(panel, "Group 01", "Parts"));
        Assert.False(DragUser.Accepts(panel, "Group 04", "Group 01", DragUser.Before));

        var tree = PluginHost.Tree(panel);
        tree.ClickAt(DragUser.At(panel, "Group 01"));
        tree.ClickAt(DragUser.At(panel, "Group 02"), MouseButtons.Primary, Keys.Control);
        // With two groups selected, dropping them into Group 03 is refused, but placing them after
        // it is accepted.
        Assert.False(DragUser.Accepts(panel, "Group 02", "Group 03"));
        Assert.True(DragUser.Accepts(panel, "Group 02", "Group 03", DragUser.After));
    }
}
