/*
 * Exercises the context menu of object rows: moving objects to a new sublayer, which objects a
 * right-click acts on, zooming, and hiding or showing an object's History inputs. Extruded builds
 * the History case by selecting the rectangle and running ExtrudeCrv. Row positions in the
 * assertions follow the sample's tree. Parts, Group 01, its two circles, Details and Rectangle.001
 * take rows 0 to 5, and Frame is row 6.
 */
using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;
using static ObjectManager.Tests.PanelGestures;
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
        // Housing and Polysurface.001 are both selected and the menu is opened on one of them, so
        // both objects move.
        Menu(host, panel, "Housing", OutlinerStrings.MoveToNewSublayer);
        // The new sublayer is named after its parent and opens for renaming.
        Assert.Equal(new[] { "Frame", "  Bolt.001", "  Frame", "    Housing", "    Polysurface.001" }, PluginHost.Rows(panel).Skip(6));
        // Row 8 is the new sublayer, because rows 6 and 7 are Frame and Bolt.001, which stays on
        // Frame.
        Assert.Equal(8, PluginHost.Tree(panel).EditingCell()?.Row);
        // Committing the edit renames the new layer to Casing.
        PluginHost.Tree(panel).CommitEdit("Casing");
        host.Pump();
        Assert.Equal(2, ObjectsOn(doc, "Casing").Length);
        Assert.Equal(Layer(doc, "Frame").Id, Layer(doc, "Casing").ParentLayerId);

        // Two Undo steps are needed, one for the rename and one for the move with its new
        // sublayer, which puts both boxes back on Frame in their first order.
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
        // Housing is not part of the selection held by Circle.001, so the menu acts on Housing
        // alone and both circles stay on Parts.
        Menu(host, panel, "Housing", OutlinerStrings.MoveToNewSublayer);
        PluginHost.Tree(panel).CommitEdit("Casing");
        host.Pump();
        Assert.Equal(new[] { "Housing" }, ObjectsOn(doc, "Casing").Select(o => o.Attributes.Name));
        Assert.Equal(2, ObjectsOn(doc, "Parts").Length);
    }

    [Fact]
    public void ZoomShowsTheObjectsTheGroupsMembersOrTheOriginalOfAReference()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        // Housing is the box from (0,0,0) to (4,4,4).
        Menu(host, panel, "Housing", OutlinerStrings.Zoom);
        Assert.Equal(new BoundingBox(0, 0, 0, 4, 4, 4), HostStandIn.LastZoomBoundingBox(doc));
        // Group 01's circles, one of radius 5 at the origin and one of radius 3 at x = 20, span x
        // from -5 to 23 and y from -5 to 5.
        Menu(host, panel, "Group 01", OutlinerStrings.ZoomMembers);
        Assert.Equal(new BoundingBox(-5, -5, 0, 23, 5, 0), HostStandIn.LastZoomBoundingBox(doc));
        // Details holds only the rectangle, which is 10 by 5.
        Menu(host, panel, "Details", OutlinerStrings.ZoomObjects);
        Assert.Equal(new BoundingBox(0, 0, 0, 10, 5, 0), HostStandIn.LastZoomBoundingBox(doc));

        // The extrusion's History input is listed under it as a reference to the rectangle.
        Menu(host, panel, "Frame", OutlinerStrings.ZoomObjects);
        // The zoom to Frame just before, (0,0,0) to (30,4,5) with the bolt at x = 30, replaces the
        // last box, so the final assertion can only pass because of ZoomOriginal and not because
        // of the earlier zoom to Details.
        Click(host, panel, "Rectangle.001");
        host.Run("ExtrudeCrv");
        // Expanding the extrusion's row puts its reference row among the visible rows that
        // ReferenceRowIndex searches.
        PluginHost.Tree(panel).Expand(PluginHost.Row(panel, "ExtrudeCrv.001"));
        host.Pump();
        Menu(host, panel, ReferenceRowIndex(panel, "Rectangle.001"), OutlinerStrings.ZoomOriginal);
        Assert.Equal(new BoundingBox(0, 0, 0, 10, 5, 0), HostStandIn.LastZoomBoundingBox(doc));
    }

    [Fact]
    public void AnEmptyLayerHasNothingToZoomTo()
    {
        using var host = new PluginHost();
        var panel = host.OpenPanel(host.Open(SampleWithLinetypes()));
        // A duplicated layer has no objects.
        Menu(host, panel, "Details", OutlinerStrings.DuplicateLayer);
        ShowMenu(host, panel, "Details Copy");
        Assert.False(HeadlessUser.FindMenuItem(OutlinerStrings.ZoomObjects).Enabled);
    }

    /// <summary>
    /// Returns the document after the rectangle, selected on its own, has been extruded by
    /// ExtrudeCrv, so that ExtrudeCrv.001 has the rectangle as a History input; the panel is
    /// returned through the out parameter.
    /// </summary>
    static RhinoDoc Extruded(PluginHost host, out ObjectOutlinerPanel panel)
    {
        var doc = host.Open(SampleWithLinetypes());
        panel = host.OpenPanel(doc);
        Click(host, panel, "Rectangle.001");
        host.Run("ExtrudeCrv");
        return doc;
    }

    [Fact]
    public void HideAndShowHistoryInputs()
    {
        using var host = new PluginHost();
        var doc = Extruded(host, out var panel);
        // The rectangle's id is taken before any hiding, so FindId can follow the object through
        // each step.
        var rectangle = ObjectsOn(doc, "Details")[0].Id;
        Menu(host, panel, "ExtrudeCrv.001", OutlinerStrings.HideHistoryInputs);
        Assert.True(doc.Objects.FindId(rectangle).IsHidden);
        Menu(host, panel, "ExtrudeCrv.001", OutlinerStrings.ShowHistoryInputs);
        Assert.False(doc.Objects.FindId(rectangle).IsHidden);
        // Undo reverts only the show, so the rectangle is hidden again.
        host.Run("Undo");
        Assert.True(doc.Objects.FindId(rectangle).IsHidden);
    }

    [Fact]
    public void VisibleInputsCannotBeShownAndAnObjectWithoutHistoryOffersNeither()
    {
        using var host = new PluginHost();
        Extruded(host, out var panel);
        ShowMenu(host, panel, "ExtrudeCrv.001");
        // The rectangle is still visible at this point, so there is nothing to show.
        Assert.False(HeadlessUser.FindMenuItem(OutlinerStrings.ShowHistoryInputs).Enabled);
        HeadlessPlatform.CloseMenu();
        ShowMenu(host, panel, "Housing");
        // For an object without History the item is absent from the menu, not merely disabled.
        Assert.Null(HeadlessUser.FindMenuItem(OutlinerStrings.HideHistoryInputs));
    }
}
