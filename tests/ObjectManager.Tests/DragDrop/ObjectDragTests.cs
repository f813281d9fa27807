/*
 * Tests object drags: one object moves to another layer, objects are reordered inside a group, and
 * an object joins a group when dropped on the group row, each checked in the document or in the
 * rows. Further tests cover refused drops, objects that can't start a drag, and a selection that
 * holds an object on a locked layer.
 */
using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Xunit;
using static ObjectManager.Tests.PanelGestures;

namespace ObjectManager.Tests;

public class ObjectDragTests
{
    [Fact]
    public void DraggingObjectsMovesThemToALayerReordersThemAndJoinsThemToAGroup()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        Guid housing = Id(panel, "Housing"), parts = Id(panel, "Parts");

        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Housing", "Parts"));
        // Attributes hold a layer index, not an id, so the index of Parts is compared.
        Assert.Equal(doc.Layers.FindId(parts).Index, doc.Objects.FindId(housing).Attributes.LayerIndex);

        // Before reorders the two circles within Group 01 without changing their membership.
        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Circle.002", "Circle.001", DragUser.Before));
        Assert.Equal(new[] { "Parts", "  Group 01", "    Circle.002", "    Circle.001" }, PluginHost.Rows(panel).Take(4));

        Assert.Equal(DragEffects.Move, DragUser.Drop(host, panel, "Housing", "Group 01"));
        // Group 01 is the group at index 0, so Housing's group list must contain 0.
        Assert.Contains(0, doc.Objects.FindId(housing).Attributes.GetGroupList());
        Assert.Equal(new[] { "Parts", "  Group 01", "    Circle.002", "    Circle.001", "    Housing" }, PluginHost.Rows(panel).Take(5));
    }

    [Fact]
    public void ObjectDropsThatChangeNothingOrCrossGroupsAreRefusedAndUnavailableObjectsDoNotDrag()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        // Dropping an object before itself would change nothing, so the drop is refused.
        Assert.False(DragUser.Accepts(panel, "Circle.001", "Circle.001", DragUser.Before));
        Assert.False(DragUser.Accepts(panel, "Circle.001", "Polysurface.001", DragUser.After));
        Assert.False(DragUser.Accepts(panel, "Circle.001", "Group 01"));

        // The pump after the lock and hide lets the panel show the new state before the drag
        // attempts.
        doc.Objects.Lock(Id(panel, "Housing"), true);
        doc.Objects.Hide(Id(panel, "Polysurface.001"), true);
        host.Pump();
        Assert.False(DragUser.Start(panel, "Housing"));
        Assert.False(DragUser.Start(panel, "Polysurface.001"));
    }

    [Fact]
    public void ASelectedObjectOnALockedLayerDoesNotStopDraggingAnotherRow()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        var tree = PluginHost.Tree(panel);
        foreach (var name in new[] { "Housing", "Polysurface.001", "Rectangle.001" })
            tree.ClickAt(DragUser.At(panel, name), MouseButtons.Primary, Keys.Control);
        host.Pump();
        var frame = doc.Layers.FindId(Id(panel, "Frame"));
        // Locking Frame also locks the layer that holds the still-selected Housing, which the next
        // assert confirms.
        Click(host, panel, "Frame", Column(panel, OutlinerStrings.Lock));
        Assert.True(doc.Layers.FindId(frame.Id).IsLocked);
        Assert.Contains(PluginHost.Row(panel, "Housing"), tree.SelectedItems);

        // A control-press takes the rectangle out of the selection; dragging it moves it alone.
        Assert.True(DragUser.Start(panel, "Rectangle.001", Keys.Control));
        Assert.Equal(DragEffects.Move, tree.Drop(DragUser.At(panel, "Parts")));
    }
}
