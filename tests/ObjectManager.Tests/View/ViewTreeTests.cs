/*
 * Checks that the tree applies a batch of document edits only when the host pumps, and then
 * matches the document. The batch is an added box, a deleted object, a layer move and a layer
 * rename.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.DocObjects;
using Xunit;

namespace ObjectManager.Tests;

public class ViewTreeTests
{
    [Fact]
    public void TreeFollowsDocumentEditsAfterThePump()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        var tree = PluginHost.Tree(panel);
        // Expanding Bolt.001 shows its Line.001 child, with the line's own layer in brackets.
        tree.Expand(PluginHost.Row(panel, "Bolt.001"));
        host.Pump();
        Assert.Equal("    Line.001  [Parts]", PluginHost.Rows(panel).Last());
        Assert.Equal("2", PluginHost.Row(panel, "Parts").Values[17]?.ToString());

        host.Run("Box");
        doc.Objects.Delete(ViewUser.Find(doc, "Housing"), true);
        var rect = doc.Objects.First(o => o.ObjectType == ObjectType.Curve && o.Attributes.GroupCount == 0);
        var attributes = rect.Attributes.Duplicate();
        attributes.LayerIndex = ViewUser.Layer(doc, panel, "Frame").Index;
        // The ungrouped curve is moved to Frame through a duplicated attribute set, and the
        // expected rows show it as Rectangle.001 under Frame.
        doc.Objects.ModifyAttributes(rect, attributes, true);
        var parts = ViewUser.Layer(doc, panel, "Parts");
        parts.Name = "Pieces";
        doc.Layers.Modify(parts, parts.Index, true);
        // The deleted Housing row is still shown before the pump, so none of the edits has been
        // applied yet.
        Assert.Contains("  Housing", PluginHost.Rows(panel));
        host.Pump();

        Assert.Equal(
            new[]
            {
                "Pieces", "  Group 01", "    Circle.001", "    Circle.002", "  Box.001", "  Details",
                "Frame", "  Rectangle.001", "  Polysurface.001", "  Bolt.001", "    Line.001  [Pieces]"
            },
            PluginHost.Rows(panel));
        // After the edits the renamed Pieces layer holds the two circles and the box, so its cell
        // reads 3.
        Assert.Equal("3", PluginHost.Row(panel, "Pieces").Values[17]?.ToString());
        // Details lost its only object to Frame, so its cell now reads 0.
        Assert.Equal("0", PluginHost.Row(panel, "Details").Values[17]?.ToString());
    }
}
