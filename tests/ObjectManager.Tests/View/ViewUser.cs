using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Tests;

/// <summary>Helpers for the view tests: finding the document's objects and layers behind the rows.</summary>
internal static class ViewUser
{
    public static RhinoObject Find(RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);

    /// <summary>The layer behind a row.</summary>
    public static Layer Layer(RhinoDoc doc, ObjectOutlinerPanel panel, string row) => doc.Layers.FindId(PanelGestures.Id(panel, row));

    public static List<string> SelectedRows(ObjectOutlinerPanel panel) =>
        PluginHost.Tree(panel).SelectedItems.OfType<TreeGridItem>().Select(row => (string)row.Values[1]).ToList();

    public static List<Guid> SelectedIds(RhinoDoc doc) => doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).ToList();

    /// <summary>Clicks the toolbar button with that tooltip and returns the popup it opened.</summary>
    public static Form OpenPopup(PluginHost host, ObjectOutlinerPanel panel, string toolTip)
    {
        panel.FindAll<Button>().Single(button => button.ToolTip?.StartsWith(toolTip) == true).UserClick();
        host.Pump();
        return HeadlessPlatform.OpenForms.Last();
    }

    public static void Tick(PluginHost host, Control popup, string text)
    {
        popup.FindAll<CheckBox>().Single(box => box.Text == text).UserClick();
        host.Pump();
    }

    /// <summary>Right-clicks a row's name cell (or, with no row, below the last row): the panel shows its menu. The
    /// button is pressed and released without the tree being focused first, unlike a click.</summary>
    public static void ShowMenu(PluginHost host, ObjectOutlinerPanel panel, string row)
    {
        var tree = PluginHost.Tree(panel);
        var index = row == null ? tree.VisibleRows().Count + 2 : PanelGestures.RowIndex(panel, row);
        var point = tree.CellPoint(index, PanelGestures.NameColumn(panel));
        tree.Press(point, MouseButtons.Alternate);
        tree.Release(point, MouseButtons.Alternate);
        host.Pump();
    }

    /// <summary>Right-clicks a row (or the blank space) and clicks an item of the menu shown.</summary>
    public static void Menu(PluginHost host, ObjectOutlinerPanel panel, string row, string item)
    {
        ShowMenu(host, panel, row);
        HeadlessUser.ClickMenuItem(item);
        host.Pump();
    }
}
