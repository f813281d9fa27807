/*
 * Checks the search box. Matches keep their parent rows and the label switches to shown / total
 * counts, while text made only of spaces counts as no search.
 */
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class ViewSearchTests
{
    [Fact]
    public void SearchKeepsMatchingRowsAndTheirParents()
    {
        using var host = new PluginHost();
        var panel = host.OpenPanel(host.Open(Models.Sample()));
        panel.Find<SearchBox>().Text = "circle";
        host.Pump();
        Assert.Equal(new[] { "Parts", "  Group 01", "    Circle.001", "    Circle.002" }, PluginHost.Rows(panel));
        // Two of six objects and one of three layers, Parts, remain.
        Assert.Equal("2 / 6 objects  |  1 / 3 layers", panel.Find<Label>().Text);
    }

    [Fact]
    public void WhitespaceIsNoSearch()
    {
        using var host = new PluginHost();
        var panel = host.OpenPanel(host.Open(Models.Sample()));
        var all = PluginHost.Rows(panel);
        panel.Find<SearchBox>().Text = "housing";
        host.Pump();
        // Spaces typed after a real search must restore every row and the plain label rather than
        // match nothing.
        panel.Find<SearchBox>().Text = "   ";
        host.Pump();
        Assert.Equal(all, PluginHost.Rows(panel));
        Assert.Equal("6 objects  |  3 layers", panel.Find<Label>().Text);
    }
}
