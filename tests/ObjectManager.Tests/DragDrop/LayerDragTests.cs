/*
 * Tests layer drags: a chain of drops nests, unparents and reorders Frame, checked through parent
 * ids in the document and through root row order. A second test adds a root layer "details" and
 * checks which drops are refused.
 */
using Eto.Forms;
using Rhino;
using Xunit;
using static ObjectManager.Tests.PanelGestures;

namespace ObjectManager.Tests;

public class LayerDragTests
{
    [Fact]
    public void DraggingALayerNestsReparentsAndReordersIt()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        Guid parts = Id(panel, "Parts"), details = Id(panel, "Details"), frame = Id(panel, "Frame");

        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Frame", "Details"));
        Assert.Equal(details, doc.Layers.FindId(frame).ParentLayerId);

        // Dropping below every row makes Frame a root layer again, so its parent becomes
        // Guid.Empty.
        Assert.Equal(DragEffects.Move, DragUser.DropBelowRows(host, panel, "Frame"));
        Assert.Equal(Guid.Empty, doc.Layers.FindId(frame).ParentLayerId);

        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Frame", "Parts", DragUser.Before));
        // Root rows are the ones with no leading space; only Frame and Parts are compared, since
        // other root layers may lie between them.
        var roots = PluginHost.Rows(panel).Where(row => !row.StartsWith(" ")).ToList();
        Assert.Equal(new[] { "Frame", "Parts" }, roots.Where(row => row is "Frame" or "Parts"));
        Assert.Equal(Guid.Empty, doc.Layers.FindId(parts).ParentLayerId);
    }

    [Fact]
    public void ALayerCannotGoIntoItselfOrItsSublayersNorBesideALayerOfTheSameName()
    {
        using var host = new PluginHost();
        var model = Models.Sample();
        // This root layer differs from the sublayer Details of Parts only in letter case, so the
        // refusals below show that name clashes ignore case.
        model.AllLayers.Add(new Rhino.DocObjects.Layer { Name = "details" });
        var doc = host.Open(model);
        var panel = host.OpenPanel(doc);
        Assert.False(DragUser.Accepts(panel, "Parts", "Parts"));
        Assert.False(DragUser.Accepts(panel, "Parts", "Details"));
        Assert.False(DragUser.Accepts(panel, "Parts", "Rectangle.001"));
        Assert.False(DragUser.Accepts(panel, "details", "Parts"));
        Assert.False(DragUser.Accepts(panel, "details", "Details", DragUser.After));
        // Frame has no child of that name, so the drop is accepted.
        Assert.True(DragUser.Accepts(panel, "details", "Frame"));
    }
}
