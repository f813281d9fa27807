using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Runtime;
using Xunit;
using static ObjectManager.Tests.Properties.PanelUser;

namespace ObjectManager.Tests.Properties;

public class ObjectMenuTests
{
    [Fact]
    public void MoveToNewSublayerPutsTheObjectsOnANewSublayerOfTheirLayer()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        Click(host, panel, "Housing");
        Click(host, panel, "Polysurface.001", modifiers: Keys.Control);
        Menu(host, panel, "Housing", OutlinerStrings.MoveToNewSublayer);
        // The new sublayer is named after its parent and opens for renaming.
        Assert.Equal(new[] { "Frame", "  Bolt.001", "  Frame", "    Housing", "    Polysurface.001" }, PluginHost.Rows(panel).Skip(6));
        Assert.Equal(8, PluginHost.Tree(panel).EditingCell()?.Row);
        PluginHost.Tree(panel).CommitEdit("Casing");
        host.Pump();
        Assert.Equal(2, ObjectsOn(doc, "Casing").Length);
        Assert.Equal(Layer(doc, "Frame").Id, Layer(doc, "Casing").ParentLayerId);

        host.Run("Undo");
        host.Run("Undo");
        Assert.Equal(new[] { "Frame", "  Housing", "  Polysurface.001", "  Bolt.001" }, PluginHost.Rows(panel).Skip(6));
    }

    [Fact]
    public void RightClickingAnObjectOutsideTheSelectionMovesThatObjectAlone()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        Click(host, panel, "Circle.001");
        Menu(host, panel, "Housing", OutlinerStrings.MoveToNewSublayer);
        PluginHost.Tree(panel).CommitEdit("Casing");
        host.Pump();
        Assert.Equal(new[] { "Housing" }, ObjectsOn(doc, "Casing").Select(o => o.Attributes.Name));
        Assert.Equal(2, ObjectsOn(doc, "Parts").Length);
    }
}
