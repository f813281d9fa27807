/*
 * Checks that holding a drag over a collapsed layer row expands it after a delay, and that the
 * drop can then land among the rows that expanding revealed.
 */
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class HoverExpandTests
{
    [Fact]
    public void ADragHeldOverACollapsedLayerExpandsIt()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        var tree = PluginHost.Tree(panel);
        tree.Collapse(PluginHost.Row(panel, "Frame"));
        Assert.DoesNotContain("  Housing", PluginHost.Rows(panel));

        Assert.True(DragUser.Start(panel, "Rectangle.001"));
        Assert.Equal(DragEffects.Move, tree.DragTo(DragUser.At(panel, "Frame")));
        // A pump straight after reaching Frame leaves it collapsed, so the expansion is not
        // immediate.
        host.Pump();
        Assert.DoesNotContain("  Housing", PluginHost.Rows(panel));

        // Held there past the hover delay, the platform's repeated DragOver opens the layer.
        Thread.Sleep(700);
        host.Pump();
        Assert.Contains("  Housing", PluginHost.Rows(panel));
        Assert.Equal(DragEffects.Move, tree.Drop(DragUser.At(panel, "Housing", DragUser.Before)));
        host.Pump();
        // Rectangle.001 lands just before Housing, and both sit inside Frame.
        Assert.Equal(new[] { "Frame", "  Rectangle.001", "  Housing" }, PluginHost.Rows(panel).SkipWhile(row => row != "Frame").Take(3));
    }
}
