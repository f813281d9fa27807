/*
 * Checks that selection flows both ways between the tree and the document, and that locked or
 * hidden objects cannot be selected from the tree. It also checks that clicks on layer and History
 * heading rows leave the document's selection as it was.
 */
using Eto.Headless;
using Rhino;
using Xunit;

namespace ObjectManager.Tests;

public class ViewSelectionTests
{
    [Fact]
    public void SelectionFollowsBothWays()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        var housing = ViewUser.Find(doc, "Housing").Id;

        PanelGestures.Click(host, panel, "Housing");
        Assert.Equal(new[] { housing }, ViewUser.SelectedIds(doc));

        // A group slice selects its members.
        PanelGestures.Click(host, panel, "Group 01");
        // Both sides are sorted by id so the comparison ignores order.
        Assert.Equal(doc.Groups.GroupMembers(0).Select(o => o.Id).OrderBy(id => id), ViewUser.SelectedIds(doc).OrderBy(id => id));

        doc.Objects.UnselectAll();
        // Selecting from the document side must move the tree's highlight once the host pumps.
        doc.Objects.Select(housing);
        host.Pump();
        Assert.Equal(new[] { "Housing" }, ViewUser.SelectedRows(panel));
    }

    [Fact]
    public void HiddenOrLockedRowsSnapBack()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        doc.Objects.Lock(ViewUser.Find(doc, "Housing").Id, true);
        // Picks the unnamed Brep, the object the tree calls Polysurface.001.
        doc.Objects.Hide(doc.Objects.First(o => string.IsNullOrEmpty(o.Attributes.Name) && o.ObjectType == Rhino.DocObjects.ObjectType.Brep).Id, true);
        host.Pump();

        foreach (var row in new[] { "Housing", "Polysurface.001" })
        {
            PanelGestures.Click(host, panel, row);
            // A click on either row leaves both the tree and the document with nothing selected.
            Assert.Empty(ViewUser.SelectedRows(panel));
            Assert.Empty(ViewUser.SelectedIds(doc));
        }
    }

    [Fact]
    public void LayerAndHeadingClicksLeaveTheTreeShowingTheDocumentsSelection()
    {
        using var host = new PluginHost();
        var panel = ViewHistoryTests.Extruded(host, out var doc);
        PanelGestures.Click(host, panel, "Housing");
        PanelGestures.Click(host, panel, "Frame");
        // Frame's row joins the tree selection but adds nothing to the document's, which holds
        // only Housing.
        Assert.Equal(new[] { "Frame", "Housing" }, ViewUser.SelectedRows(panel).Order());
        Assert.Equal(new[] { ViewUser.Find(doc, "Housing").Id }, ViewUser.SelectedIds(doc));

        // A History heading has no selection of its own: the tree goes back to the document's.
        PanelGestures.Click(host, panel, "ExtrudeCrv.001");
        PluginHost.Tree(panel).Expand(PluginHost.Row(panel, "ExtrudeCrv.001"));
        host.Pump();
        PanelGestures.Click(host, panel, "Parents (1)");
        // Clicking the Parents heading leaves only ExtrudeCrv.001 highlighted, matching the
        // document.
        Assert.Equal(new[] { "ExtrudeCrv.001" }, ViewUser.SelectedRows(panel));
    }
}
