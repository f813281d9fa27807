/*
 * Drives isolation both from the outliner panel and from the host: right-clicking a row's
 * visibility glyph, the isolate-lock entries of a row's menu, the host's _Isolate command, saving
 * while isolated, and an isolation the host refuses while busy. Each test opens the sample model
 * with its panel, acts through PanelGestures, and checks the document through Free, which lists
 * what is still shown or unlocked.
 */
using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Runtime;
using Xunit;
using static ObjectManager.Tests.PanelGestures;
using static ObjectManager.Tests.Properties.PanelUser;

namespace ObjectManager.Tests;

public class IsolateTests
{
    /// <summary>The names of the objects that are still shown (or unlocked), unnamed ones by their kind.</summary>
    private static string[] Free(RhinoDoc doc, bool locks = false) =>
        doc.Objects.Where(o => locks ? !o.IsLocked : !o.IsHidden).Select(o => string.IsNullOrEmpty(o.Attributes.Name) ? o.ObjectType.ToString() : o.Attributes.Name).Order().ToArray();

    [Fact]
    public void RightClickingTheEyeGlyphIsolatesTheRowMovesTheIsolationAndEndsIt()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        // The alternate button on the Visibility column's cell is the right-click that isolates
        // this row.
        Click(host, panel, "Housing", Column(panel, OutlinerStrings.Visibility), button: MouseButtons.Alternate);
        Assert.Equal(new[] { "Housing" }, Free(doc));
        // Isolating another row ends the first isolation before it starts.
        Click(host, panel, "Group 01", Column(panel, OutlinerStrings.Visibility), button: MouseButtons.Alternate);
        // The group's two members have no name in the document, so both are listed by their kind;
        // the row names such as Circle.001 exist only in the outliner.
        Assert.Equal(new[] { "Curve", "Curve" }, Free(doc));
        Click(host, panel, "Group 01", Column(panel, OutlinerStrings.Visibility), button: MouseButtons.Alternate);
        // A second right-click on the isolated row ends the isolation, so all six objects are
        // shown again.
        Assert.Equal(6, Free(doc).Length);
        // The right-click on the glyph opens no context menu.
        Assert.Null(HeadlessPlatform.ShownMenu);
    }

    [Fact]
    public void IsolateLockFromTheMenuLocksTheRestUntilItsExit()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        Menu(host, panel, "Frame", OutlinerStrings.IsolateLock);
        // Only Frame's contents stay unlocked. The expected names are sorted the same way as
        // Free's output.
        Assert.Equal(new[] { "Housing", "InstanceReference", "Brep" }.Order(), Free(doc, locks: true));
        // Isolate-lock hides nothing: all six objects stay visible.
        Assert.Equal(6, Free(doc).Length);
        Menu(host, panel, "Frame", OutlinerStrings.ExitIsolateLock);
        Assert.Equal(6, Free(doc, locks: true).Length);
    }

    [Fact]
    public void AnIsolationTypedInTheHostIsFollowedByThePanel()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        doc.Objects.First(o => o.Attributes.Name == "Housing").Select(true);
        host.Run("_Isolate");
        Assert.Contains(OutlinerStrings.ExitIsolate, ShowMenu(host, panel, "Housing").Items.Select(item => item.Text));
        // The other rows offer the exit too.
        Menu(host, panel, "Circle.001", OutlinerStrings.ExitIsolate);
        Assert.Equal(6, Free(doc).Length);
    }

    [Fact]
    public void SavingWritesTheIsolatedObjectsShownAndHidesThemAgain()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        Click(host, panel, "Housing", Column(panel, OutlinerStrings.Visibility), button: MouseButtons.Alternate);
        var path = host.NewPath();
        Assert.True(HostStandIn.SaveDocument(doc, path));
        // The saved file holds no hidden objects, yet afterwards the document is still isolated
        // and not marked modified.
        Assert.DoesNotContain(File3dm.Read(path).Objects, o => o.Attributes.Mode == ObjectMode.Hidden);
        Assert.Equal(new[] { "Housing" }, Free(doc));
        Assert.False(doc.Modified);
    }

    [Fact]
    public void AnIsolationTheHostRefusesPutsTheSelectionBack()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        Click(host, panel, "Circle.001");
        // While the host is busy it refuses the isolation; the flag is cleared before the checks.
        HostStandIn.Busy = true;
        Click(host, panel, "Housing", Column(panel, OutlinerStrings.Visibility), button: MouseButtons.Alternate);
        HostStandIn.Busy = false;
        Assert.Equal(6, Free(doc).Length);
        // The selection made before the refused isolation, Circle.001 alone, is restored in the
        // document and in the panel's tree; Values[1] holds the row's name.
        Assert.Equal(new[] { Id(panel, "Circle.001") }, doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
        Assert.Equal(new[] { "Circle.001" }, PluginHost.Tree(panel).SelectedItems.OfType<TreeGridItem>().Select(row => row.Values[1]));
    }
}
