/*
 * Checks that expansion follows the context menu and tree gestures, and that it survives saving
 * and reopening the document. It also checks that the menu's children items are disabled on a
 * layer with nothing to expand. The first host shapes the expansion and saves to a temporary file;
 * the second host opens that file and must show the same tree.
 */
using Eto.Forms;
using Eto.Headless;
using Rhino.Runtime;
using Xunit;

namespace ObjectManager.Tests;

public class ViewExpandTests
{
    [Fact]
    public void ExpansionFollowsRowsAndMenusAndIsSavedWithTheDocument()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("outliner-view").FullName, "saved.3dm");
        using (var host = new PluginHost())
        {
            var doc = host.Open(Models.Sample());
            var panel = host.OpenPanel(doc);
            // Collapse Children closes the sub-rows but leaves Parts itself open, so its direct
            // children stay visible.
            ViewUser.Menu(host, panel, "Parts", "Collapse Children");
            Assert.Equal(new[] { "Parts", "  Group 01", "  Details", "Frame" }, PluginHost.Rows(panel).Take(4));
            // A null row right-clicks the blank space below the tree, where the menu acts on the
            // whole tree.
            ViewUser.Menu(host, panel, null, "Collapse All");
            Assert.Equal(new[] { "Parts", "Frame" }, PluginHost.Rows(panel));
            ViewUser.Menu(host, panel, null, "Expand All");
            Assert.Equal("    Line.001  [Parts]", PluginHost.Rows(panel).Last());
            ViewUser.Menu(host, panel, "Frame", "Collapse Children");
            PluginHost.Tree(panel).Collapse(PluginHost.Row(panel, "Details"));
            host.Pump();
            // The save comes after the pump, so the Details collapse is already part of the tree.
            Assert.True(HostStandIn.SaveDocument(doc, path));
        }
        using (var host = new PluginHost())
        {
            var panel = host.OpenPanel(HostStandIn.OpenDocument(path));
            // Parts and Group 01 stay expanded and Details stays collapsed. Frame is open with its
            // children collapsed, so Bolt.001 no longer shows Line.001.
            Assert.Equal(
                new[] { "Parts", "  Group 01", "    Circle.001", "    Circle.002", "  Details", "Frame", "  Housing", "  Polysurface.001", "  Bolt.001" },
                PluginHost.Rows(panel));
        }
        // The temporary directory is removed only after both hosts are disposed.
        Directory.Delete(Path.GetDirectoryName(path), true);
    }

    [Fact]
    public void ChildrenItemsAreDisabledWithNothingToExpand()
    {
        using var host = new PluginHost();
        var model = Models.Sample();
        model.AllLayers.Add(new Rhino.DocObjects.Layer { Name = "Empty" });
        var panel = host.OpenPanel(host.Open(model));
        ViewUser.ShowMenu(host, panel, "Empty");
        // The new Empty layer holds nothing, so both children items are disabled on its menu.
        Assert.False(HeadlessUser.FindMenuItem("Expand Children").Enabled);
        Assert.False(HeadlessUser.FindMenuItem("Collapse Children").Enabled);
    }
}
