/*
 * Drives the layer and object filter popups and checks which rows remain and what the status label
 * reports. Ancestors of kept rows stay visible, and the label switches to shown / total counts.
 * The layer test first hides Frame and locks Details through the document, then pumps so the panel
 * sees those edits before the popup opens.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class ViewFilterTests
{
    [Fact]
    public void LayerFilterKeepsLayersByScopeStateAndOccupancy()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        var frame = ViewUser.Layer(doc, panel, "Frame");
        frame.IsVisible = false;
        doc.Layers.Modify(frame, frame.Index, true);
        var details = ViewUser.Layer(doc, panel, "Details");
        details.IsLocked = true;
        doc.Layers.Modify(details, details.Index, true);
        host.Pump();

        var popup = ViewUser.OpenPopup(host, panel, "Filter layers");
        ViewUser.Tick(host, popup, "Off layers");
        // Off layers keeps only the hidden Frame with its objects, which the label reports as 3 of
        // 6 objects and 1 of 3 layers.
        Assert.Equal(new[] { "Frame", "  Housing", "  Polysurface.001", "  Bolt.001" }, PluginHost.Rows(panel));
        Assert.Equal("3 / 6 objects  |  1 / 3 layers", panel.Find<Label>().Text);
        ViewUser.Tick(host, popup, "Locked layers");
        // With Off and Locked both ticked no row remains: Frame is off but not locked, and Details
        // is locked but not off, so a layer has to pass both.
        Assert.Empty(PluginHost.Rows(panel));
        ViewUser.Tick(host, popup, "All layers");
        ViewUser.Tick(host, popup, "Current layer tree");
        // After All layers, the Current layer tree filter starts the rows at Parts and drops
        // Frame.
        Assert.Equal("Parts", PluginHost.Rows(panel)[0]);
        Assert.DoesNotContain("Frame", PluginHost.Rows(panel));
        ViewUser.Tick(host, popup, "Empty layers");
        // Adding Empty layers on top of the current tree scope leaves no rows.
        Assert.Empty(PluginHost.Rows(panel));
    }

    [Fact]
    public void ContentFilterKeepsObjectsByTypeSelectionNameAndFavourite()
    {
        using var host = new PluginHost();
        var model = Models.Sample();
        // Picks the unnamed Brep, which the tree calls Polysurface.001, and marks it as a
        // favourite through the user string key FavoriteCodec defines.
        var polysurface = model.Objects.First(o => o.Geometry is Rhino.Geometry.Brep && string.IsNullOrEmpty(o.Attributes.Name));
        polysurface.Attributes.SetUserString(FavoriteCodec.UserStringKey, "1:true");
        var doc = host.Open(model);
        var panel = host.OpenPanel(doc);

        var popup = ViewUser.OpenPopup(host, panel, "Filter objects");
        ViewUser.Tick(host, popup, "Curve");
        // Curve keeps the circles and the rectangle along with their group and layer parents.
        Assert.Equal(new[] { "Parts", "  Group 01", "    Circle.001", "    Circle.002", "  Details", "    Rectangle.001", "Frame" }, PluginHost.Rows(panel));
        ViewUser.Tick(host, popup, "All object types");
        ViewUser.Tick(host, popup, "User-named objects only");
        // User-named objects only keeps Housing, the one named object here, plus the layer rows
        // shown.
        Assert.Equal(new[] { "Parts", "  Details", "Frame", "  Housing" }, PluginHost.Rows(panel));
        ViewUser.Tick(host, popup, "User-named objects only");
        ViewUser.Tick(host, popup, "Favorites only");
        // Favorites only keeps just the Brep marked above, under Frame.
        Assert.Equal(new[] { "Frame", "  Polysurface.001" }, PluginHost.Rows(panel));
        ViewUser.Tick(host, popup, "Favorites only");

        PanelGestures.Click(host, panel, "Rectangle.001");
        // Clicking a tree row closes the open popup, so the filter popup has to be opened again.
        Assert.DoesNotContain(popup, HeadlessPlatform.OpenForms);
        ViewUser.Tick(host, ViewUser.OpenPopup(host, panel, "Filter objects"), "Selected objects only");
        Assert.Equal(new[] { "Parts", "  Details", "    Rectangle.001", "Frame" }, PluginHost.Rows(panel));
    }

    /// <summary>
    /// These two boxes cannot be unticked. Clicking the active one keeps it checked and leaves the
    /// rows as before.
    /// </summary>
    [Fact]
    public void UncheckingAllLayersOrAllObjectTypesChecksItAgain()
    {
        using var host = new PluginHost();
        var panel = host.OpenPanel(host.Open(Models.Sample()));
        var rows = PluginHost.Rows(panel);
        foreach (var (button, box) in new[] { ("Filter layers", "All layers"), ("Filter objects", "All object types") })
        {
            var popup = ViewUser.OpenPopup(host, panel, button);
            ViewUser.Tick(host, popup, box);
            Assert.True(popup.FindAll<CheckBox>().Single(check => check.Text == box).Checked);
            Assert.Equal(rows, PluginHost.Rows(panel));
        }
    }
}
