/*
 * Drives the context menu of layer rows in the outliner panel, opened on the sample model with
 * linetypes, and checks the document and the tree's rows afterwards. Each test builds its own
 * PluginHost, opens the model and the panel, then uses Menu or ShowMenu from PanelUser and Click
 * from PanelGestures. Each of these gestures pumps the host, so the panel has caught up before the
 * next assertion runs. Several tests then run Undo on the command line to show that each menu
 * action is a single undo step.
 */
using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Runtime;
using Xunit;
using static ObjectManager.Tests.PanelGestures;
using static ObjectManager.Tests.Properties.PanelUser;

namespace ObjectManager.Tests.Properties;

public class LayerMenuTests
{
    /// <summary>
    /// Returns the layer name of each selected object, sorted, with one entry per object, so two
    /// selected objects on Parts give "Parts" twice.
    /// </summary>
    static string[] Selected(RhinoDoc doc) =>
        doc.Objects.GetSelectedObjects(false, false).Select(o => doc.Layers[o.Attributes.LayerIndex].Name).Order().ToArray();

    [Fact]
    public void OneLayerOnShowsOnlyTheLayerAndItsParentsAndTheSelectItemsSelectTheLayersObjects()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);

        // One layer on makes Details current and leaves on only Details and its parent Parts, so
        // Frame goes off; one Undo turns Frame back on.
        Menu(host, panel, "Details", OutlinerStrings.OneLayerOn);
        Assert.Equal("Details", doc.Layers.CurrentLayer.Name);
        Assert.Equal((true, true, false), (Layer(doc, "Parts").IsVisible, Layer(doc, "Details").IsVisible, Layer(doc, "Frame").IsVisible));
        host.Run("Undo");
        Assert.True(Layer(doc, "Frame").IsVisible);

        // The two grouped circles are the only objects on Parts itself; selecting the layer tree
        // also adds the rectangle on the sublayer Details.
        Menu(host, panel, "Parts", OutlinerStrings.SelectObjectsOnThisLayer);
        Assert.Equal(new[] { "Parts", "Parts" }, Selected(doc));
        Menu(host, panel, "Parts", OutlinerStrings.SelectObjectsInLayerTree);
        Assert.Equal(new[] { "Details", "Parts", "Parts" }, Selected(doc));
        // The panel follows: the selected objects' rows are selected.
        Assert.Subset(PluginHost.Tree(panel).SelectedItems.OfType<TreeGridItem>().Select(row => row.Values[1]).ToHashSet(), new HashSet<object> { "Circle.001", "Circle.002", "Rectangle.001" });
    }

    [Fact]
    public void TheObjectsOfALayerThatIsOffCannotBeSelected()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        // Parts becomes current and Frame is turned off, so both of Frame's select items must be
        // disabled.
        Menu(host, panel, "Parts", OutlinerStrings.OneLayerOn);

        ShowMenu(host, panel, "Frame");
        Assert.False(HeadlessUser.FindMenuItem(OutlinerStrings.SelectObjectsOnThisLayer).Enabled);
        Assert.False(HeadlessUser.FindMenuItem(OutlinerStrings.SelectObjectsInLayerTree).Enabled);
    }

    [Fact]
    public void CopyAndMoveSelectedObjectsToALayer()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        // A plain click followed by a Control-click leaves both Circle.001 and Housing selected,
        // and one menu item copies both.
        Click(host, panel, "Circle.001");
        Click(host, panel, "Housing", modifiers: Keys.Control);
        Menu(host, panel, "Details", OutlinerStrings.CopySelectedObjectsToThisLayer);
        // The copy of a grouped circle gets the next generic name in a copy of its group; the named
        // box's copy is named after it. The originals stay where they were.
        Assert.Equal(
            new[] { "  Details", "    Group 01 Copy.001", "      Circle.003", "    Rectangle.001", "    Housing Copy.001", "Frame", "  Housing" },
            PluginHost.Rows(panel).Skip(4).Take(7));
        // Details then holds its rectangle and the two copies; a single Undo removes both copies.
        Assert.Equal(3, ObjectsOn(doc, "Details").Length);
        host.Run("Undo");
        Assert.Single(ObjectsOn(doc, "Details"));

        // A plain click replaces the selection, so only the rectangle moves. It is listed last
        // under Frame, after the objects already on that layer.
        Click(host, panel, "Rectangle.001");
        Menu(host, panel, "Frame", OutlinerStrings.MoveSelectedObjectsToThisLayer);
        Assert.Equal(new[] { "Frame", "  Housing", "  Polysurface.001", "  Bolt.001", "  Rectangle.001" }, PluginHost.Rows(panel).Skip(5));
        host.Run("Undo");
        Assert.Single(ObjectsOn(doc, "Details"));
    }

    [Fact]
    public void WithNothingSelectedNothingIsOfferedToCopyOrMove()
    {
        using var host = new PluginHost();
        // No row has been clicked, so no object is selected when the menu opens.
        var panel = host.OpenPanel(host.Open(SampleWithLinetypes()));
        ShowMenu(host, panel, "Details");
        Assert.False(HeadlessUser.FindMenuItem(OutlinerStrings.CopySelectedObjectsToThisLayer).Enabled);
        Assert.False(HeadlessUser.FindMenuItem(OutlinerStrings.MoveSelectedObjectsToThisLayer).Enabled);
    }

    [Fact]
    public void DuplicateDeleteAndMatchLayers()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        var parts = Layer(doc, "Parts");

        // A duplicated layer keeps the same parent and receives none of the objects.
        Menu(host, panel, "Details", OutlinerStrings.DuplicateLayer);
        Assert.Equal(parts.Id, Layer(doc, "Details Copy").ParentLayerId);
        Assert.Empty(ObjectsOn(doc, "Details Copy"));
        Menu(host, panel, "Frame", OutlinerStrings.DuplicateLayerAndObjects);
        // Frame Copy is listed last, with copies of Frame's three objects; the unnamed box and the
        // block instance take the next generic numbers, .002.
        Assert.Equal(new[] { "Frame Copy", "  Housing Copy.001", "  Polysurface.002", "  Bolt.002" }, PluginHost.Rows(panel).TakeLast(4));
        Menu(host, panel, "Details Copy", OutlinerStrings.Delete);
        Assert.DoesNotContain("  Details Copy", PluginHost.Rows(panel));

        // Details takes Frame's print width (set in its cell) and keeps its own name and parent.
        HostStandIn.NextPrintWidthAnswer = 0.35;
        // The click on Frame's print width cell uses the queued 0.35 answer, and the queued layer
        // answer then names Frame as the source for Match properties.
        Click(host, panel, "Frame", Column(panel, OutlinerStrings.PrintWidth));
        HostStandIn.NextSelectLayerDialogAnswer = Layer(doc, "Frame").Index;
        Menu(host, panel, "Details", OutlinerStrings.MatchProperties);
        Assert.Equal((0.35, parts.Id), (Layer(doc, "Details").PlotWeight, Layer(doc, "Details").ParentLayerId));

        // The undo steps run back in reverse order: the match, Frame's print width, the delete of
        // Details Copy, and finally Frame Copy with its three objects, which leaves the sample's
        // six objects.
        host.Run("Undo");
        Assert.NotEqual(0.35, Layer(doc, "Details").PlotWeight);
        host.Run("Undo");
        host.Run("Undo");
        Assert.Contains("  Details Copy", PluginHost.Rows(panel));
        host.Run("Undo");
        Assert.Equal(6, doc.Objects.Count);
        Assert.DoesNotContain("Frame Copy", PluginHost.Rows(panel));
    }

    [Fact]
    public void TheCurrentLayerAndALayerWithObjectsAreNotDeletedAndTheCurrentLayerStaysOnWhenMatched()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        Assert.Equal("Parts", doc.Layers.CurrentLayer.Name);
        // Parts is the current layer, so its Delete item is disabled; CloseMenu dismisses this
        // menu before the next right-click.
        ShowMenu(host, panel, "Parts");
        Assert.False(HeadlessUser.FindMenuItem(OutlinerStrings.Delete).Enabled);
        HeadlessPlatform.CloseMenu();

        // The host refuses a layer that holds objects, and says so.
        Menu(host, panel, "Frame", OutlinerStrings.Delete);
        // The three objects on Frame are the two boxes and the Bolt instance, and none of them may
        // be lost.
        Assert.Equal(3, ObjectsOn(doc, "Frame").Length);
        Assert.Contains("Layer \"Frame\" cannot be deleted because it contains objects.", host.Output.ToString());

        HostStandIn.NextPrintWidthAnswer = 0.35;
        Click(host, panel, "Frame", Column(panel, OutlinerStrings.PrintWidth));
        // Clicking the visibility cell turns Frame off before it is matched onto Parts.
        Click(host, panel, "Frame", Column(panel, OutlinerStrings.Visibility));
        Assert.False(Layer(doc, "Frame").IsVisible);
        HostStandIn.NextSelectLayerDialogAnswer = Layer(doc, "Frame").Index;
        Menu(host, panel, "Parts", OutlinerStrings.MatchProperties);
        // Parts takes Frame's 0.35 print width but not its hidden state, because Parts is the
        // current layer.
        Assert.Equal((0.35, true), (Layer(doc, "Parts").PlotWeight, Layer(doc, "Parts").IsVisible));
    }
}
