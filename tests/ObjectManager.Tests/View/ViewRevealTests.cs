/*
 * Checks that a selection made in the document is brought back into view when the search or a
 * filter hides its row. With a search active, the label counts the hidden selection and a Show
 * selection button appears. Loosening a filter instead scrolls to the row and selects it.
 */
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class ViewRevealTests
{
    [Fact]
    public void ShowSelectionRevealsASelectionTheSearchHides()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        panel.Find<SearchBox>().Text = "circle";
        host.Pump();
        // Housing does not match circle, so its selection is hidden and reported in the label.
        doc.Objects.Select(ViewUser.Find(doc, "Housing").Id);
        host.Pump();
        var show = panel.FindAll<Button>().Single(button => button.Text == "Show selection");
        Assert.True(show.Visible);
        Assert.EndsWith("1 selected hidden", panel.Find<Label>().Text);

        show.UserClick();
        host.Pump();
        // Show selection adds Housing and its parent Frame to the search result and keeps the
        // circle matches.
        Assert.Equal(new[] { "Parts", "  Group 01", "    Circle.001", "    Circle.002", "Frame", "  Housing" }, PluginHost.Rows(panel));
        Assert.Equal(new[] { "Housing" }, ViewUser.SelectedRows(panel));
        Assert.False(show.Visible);
    }

    [Fact]
    public void LooseningAFilterReturnsToTheSelection()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        // Frame is collapsed first, so returning to Housing also has to reopen it.
        PluginHost.Tree(panel).Collapse(PluginHost.Row(panel, "Frame"));
        host.Pump();
        var popup = ViewUser.OpenPopup(host, panel, "Filter objects");
        ViewUser.Tick(host, popup, "Polysurface");
        doc.Objects.Select(ViewUser.Find(doc, "Housing").Id);
        host.Pump();

        ViewUser.Tick(host, popup, "All object types");
        // The tree must have scrolled to Housing's row once the Polysurface-only filter is lifted.
        Assert.Equal(PluginHost.Rows(panel).IndexOf("  Housing"), PluginHost.Tree(panel).ScrolledToRow());
        Assert.Equal(new[] { "Housing" }, ViewUser.SelectedRows(panel));
    }
}
