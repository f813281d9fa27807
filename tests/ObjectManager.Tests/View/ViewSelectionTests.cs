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
        var housing = View.Find(doc, "Housing").Id;

        View.Click(host, panel, "Housing");
        Assert.Equal(new[] { housing }, View.SelectedIds(doc));

        // A group slice selects its members.
        View.Click(host, panel, "Group 01");
        Assert.Equal(doc.Groups.GroupMembers(0).Select(o => o.Id).OrderBy(id => id), View.SelectedIds(doc).OrderBy(id => id));

        doc.Objects.UnselectAll();
        doc.Objects.Select(housing);
        host.Pump();
        Assert.Equal(new[] { "Housing" }, View.SelectedRows(panel));
    }

    [Fact]
    public void HiddenOrLockedRowsSnapBack()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        doc.Objects.Lock(View.Find(doc, "Housing").Id, true);
        doc.Objects.Hide(doc.Objects.First(o => string.IsNullOrEmpty(o.Attributes.Name) && o.ObjectType == Rhino.DocObjects.ObjectType.Brep).Id, true);
        host.Pump();

        foreach (var row in new[] { "Housing", "Polysurface.001" })
        {
            View.Click(host, panel, row);
            Assert.Empty(View.SelectedRows(panel));
            Assert.Empty(View.SelectedIds(doc));
        }
    }
}
