/*
 * Checks rows that stand for an object shown elsewhere in the tree, namely History entries and
 * group member references, and checks that clicking one selects the object itself. SharedMember
 * builds a model where one circle belongs to two groups. The drag test presses on the tree and
 * moves off before release, and no document selection may follow.
 */
using Eto.Drawing;
using Eto.Forms;
using Eto.Headless;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Xunit;

namespace ObjectManager.Tests;

public class ViewReferenceTests
{
    [Fact]
    public void HistoryReferenceRevealsAndSelectsTheObject()
    {
        using var host = new PluginHost();
        var panel = ViewHistoryTests.Extruded(host, out var doc);
        // Collapsing Details hides the rectangle's own row, so the later click has to reveal it.
        PluginHost.Tree(panel).Collapse(PluginHost.Row(panel, "Details"));
        PanelGestures.Click(host, panel, "ExtrudeCrv.001");
        PluginHost.Tree(panel).Expand(PluginHost.Row(panel, "ExtrudeCrv.001"));
        host.Pump();
        Assert.DoesNotContain("    Rectangle.001", PluginHost.Rows(panel));

        // The reference row's text carries the object's layer in brackets. Clicking it must expand
        // the path to the real row and move the tree selection there.
        PanelGestures.Click(host, panel, "Rectangle.001  [Details]");
        Assert.Contains("    Rectangle.001", PluginHost.Rows(panel));
        Assert.Equal(new[] { "Rectangle.001" }, ViewUser.SelectedRows(panel));
        Assert.Equal(new[] { PanelGestures.Node(panel, "Rectangle.001").Id }, ViewUser.SelectedIds(doc));
    }

    /// <summary>Layer Parts: a circle in groups 01 and 02 (its row sits on the layer, a reference in each group), one more circle in 01, a point in 02.</summary>
    private static File3dm SharedMember()
    {
        var model = new File3dm();
        model.AllLayers.Add(new Layer { Name = "Parts" });
        // Adds two groups, which the attributes below name by index 0 and 1.
        model.AllGroups.AddGroup();
        model.AllGroups.AddGroup();
        var both = new ObjectAttributes();
        both.AddToGroup(0);
        both.AddToGroup(1);
        var first = new ObjectAttributes();
        first.AddToGroup(0);
        var second = new ObjectAttributes();
        second.AddToGroup(1);
        model.Objects.AddCircle(new Circle(Plane.WorldXY, 5), both);
        model.Objects.AddCircle(new Circle(Plane.WorldXY, 2), first);
        model.Objects.AddPoint(new Point3d(1, 1, 1), second);
        return model;
    }

    [Fact]
    public void GroupMemberReferenceSelectsTheObject()
    {
        using var host = new PluginHost();
        var doc = host.Open(SharedMember());
        var panel = host.OpenPanel(doc);
        var tree = PluginHost.Tree(panel);
        var reference = tree.VisibleRows().OfType<TreeGridItem>().Where(row => Equals(row.Values[1], "Circle.001")).ToList();
        // Three rows carry Circle.001 in the cell that SelectedRows reads as the row name.
        Assert.Equal(3, reference.Count);

        // Clicks the second match on its first column through raw tree coordinates rather than
        // PanelGestures.
        tree.ClickAt(tree.CellPoint(tree.RowOf(reference[1]), tree.Columns[0]));
        host.Pump();
        // The tree selection moves to the circle's own row on Parts, found by its two-space
        // indent.
        Assert.Equal(new[] { PluginHost.Rows(panel).IndexOf("  Circle.001") }, tree.SelectedRows);
        // The expected id comes from the Tag of the third matching row. The document selection
        // must be exactly that object.
        Assert.Equal(new[] { ((ObjectManager.Outliner.OutlinerNodeReference)reference[2].Tag).Id }, ViewUser.SelectedIds(doc));
    }

    [Fact]
    public void DraggingOffAReferenceRevealsNothing()
    {
        using var host = new PluginHost();
        var doc = host.Open(SharedMember());
        var panel = host.OpenPanel(doc);
        var tree = PluginHost.Tree(panel);
        var point = tree.CellPoint(2, tree.Columns[0]);
        tree.Press(point);
        // Moves the pointer 10 units down with the primary button held, and releases it there.
        tree.Move(point + new SizeF(0, 10), MouseButtons.Primary);
        tree.Release(point + new SizeF(0, 10));
        host.Pump();
        // The document selection stays empty after the press, drag and release.
        Assert.Empty(ViewUser.SelectedIds(doc));
    }
}
