/*
 * Builds a document of 15,002 objects and checks that object rows are deferred. Only layers appear
 * at first, expanding a layer loads just that layer's objects, and the Load objects button loads
 * the rest and then hides.
 */
using Eto.Forms;
using Eto.Headless;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace ObjectManager.Tests;

public class ViewLargeTests
{
    [Fact]
    public void LargeDocumentDefersObjectsUntilALayerOpensOrTheUserLoadsThem()
    {
        using var host = new PluginHost();
        var model = new File3dm();
        model.AllLayers.Add(new Layer { Name = "Points" });
        model.AllLayers.Add(new Layer { Name = "Lines" });
        // The loop is inclusive, so 15,001 points on Points plus one line on Lines give the 15,002
        // the label reports.
        for (var i = 0; i <= 15000; i++)
            model.Objects.AddPoint(new Point3d(i, 0, 0));
        model.Objects.AddLine(new Line(Point3d.Origin, new Point3d(1, 1, 0)), new ObjectAttributes { LayerIndex = 1 });
        var panel = host.OpenPanel(host.Open(model));
        var load = panel.FindAll<Button>().Single(button => button.Text == "Load objects");
        Assert.Equal(new[] { "Points", "Lines" }, PluginHost.Rows(panel));
        Assert.Equal("0 / 15,002 objects loaded  |  large document", panel.Find<Label>().Text);
        Assert.True(load.Visible);

        PluginHost.Tree(panel).Expand(PluginHost.Row(panel, "Lines"));
        host.Pump();
        Assert.Equal(new[] { "Points", "Lines", "  Line.001" }, PluginHost.Rows(panel));
        // Expanding Lines loads only its one object, so the label reads 1 / 15,002.
        Assert.StartsWith("1 / 15,002 objects loaded", panel.Find<Label>().Text);

        load.UserClick();
        host.Pump();
        // After a full load the label returns to the normal objects-and-layers form.
        Assert.Equal("15,002 objects  |  2 layers", panel.Find<Label>().Text);
        Assert.False(load.Visible);
        // All 15,001 points are now child rows of Points.
        Assert.Equal(15001, PluginHost.Row(panel, "Points").Children.Count);
    }
}
