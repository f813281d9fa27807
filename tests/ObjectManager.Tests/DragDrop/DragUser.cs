using Eto.Drawing;
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

/// <summary>A user dragging rows of the panel's tree: press on a row's name, move past the threshold, then over and onto
/// another row (the top quarter of a row is before it, the bottom quarter after it, the middle over it).</summary>
internal static class DragUser
{
    public const float Before = 0.1f, Over = 0.5f, After = 0.9f;

    public static PointF At(ObjectOutlinerPanel panel, string name, float where = Over)
    {
        var tree = PluginHost.Tree(panel);
        var bounds = tree.CellBounds(PanelGestures.RowIndex(panel, name), PanelGestures.NameColumn(panel));
        return new PointF(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height * where);
    }

    /// <summary>Presses on the row's name and moves away with the button held: the panel starts its drag.</summary>
    public static bool Start(ObjectOutlinerPanel panel, string name, Keys modifiers = Keys.None)
    {
        var tree = PluginHost.Tree(panel);
        var point = At(panel, name);
        tree.Press(point, MouseButtons.Primary, modifiers);
        tree.Move(new PointF(point.X + 10, point.Y), MouseButtons.Primary);
        return HeadlessPlatform.Drag != null;
    }

    /// <summary>Drags the row onto another; returns the effect of the drop.</summary>
    public static DragEffects Drop(PluginHost host, ObjectOutlinerPanel panel, string name, string target, float where = Over)
    {
        Assert.True(Start(panel, name), "no drag started from " + name);
        var effects = PluginHost.Tree(panel).Drop(At(panel, target, where));
        host.Pump();
        return effects;
    }

    /// <summary>Drags the row below the last row, onto the tree's empty space.</summary>
    public static DragEffects DropBelowRows(PluginHost host, ObjectOutlinerPanel panel, string name)
    {
        Assert.True(Start(panel, name), "no drag started from " + name);
        var tree = PluginHost.Tree(panel);
        var last = tree.CellBounds(tree.VisibleRows().Count - 1, PanelGestures.NameColumn(panel));
        var effects = tree.Drop(new PointF(last.X + 5, last.Bottom + 3 * last.Height));
        host.Pump();
        return effects;
    }

    /// <summary>Whether the drag from <paramref name="name"/> would be accepted over <paramref name="target"/>; the drag is then cancelled.</summary>
    public static bool Accepts(ObjectOutlinerPanel panel, string name, string target, float where = Over)
    {
        Assert.True(Start(panel, name), "no drag started from " + name);
        var effects = PluginHost.Tree(panel).DragTo(At(panel, target, where));
        HeadlessUser.CancelDrag();
        return effects != DragEffects.None;
    }
}
