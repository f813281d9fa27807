using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Tests;

/// <summary>
/// What the test areas share on the panel's tree: finding its rows, columns and what lies behind a row, and the
/// primary click on a row's cell. The gestures that differ in how they play the user (the context menus, the
/// multiple selection of the edit tests, the drags) stay with their areas.
/// </summary>
internal static class PanelGestures
{
    /// <summary>The name column: it can't be hidden, and a row's name is clicked there.</summary>
    public static GridColumn NameColumn(ObjectOutlinerPanel panel) =>
        PluginHost.Tree(panel).DisplayedColumns().First(column => column.HeaderText == OutlinerStrings.Name);

    /// <summary>The column whose header has that tooltip.</summary>
    public static GridColumn Column(ObjectOutlinerPanel panel, string toolTip) =>
        PluginHost.Tree(panel).Columns.First(column => column.HeaderToolTip == toolTip);

    /// <summary>The index among the visible rows of the first row with that name.</summary>
    public static int RowIndex(ObjectOutlinerPanel panel, string name) =>
        PluginHost.Tree(panel).RowOf(PluginHost.Row(panel, name));

    /// <summary>The layer, object or group behind a row.</summary>
    public static OutlinerNodeReference Node(ObjectOutlinerPanel panel, string row) => (OutlinerNodeReference)PluginHost.Row(panel, row).Tag;

    public static Guid Id(ObjectOutlinerPanel panel, string row) => Node(panel, row).Id;

    /// <summary>The document's layer of that name, or null when there is none.</summary>
    public static Layer Layer(RhinoDoc doc, string name) =>
        Enumerable.Range(0, doc.Layers.Count).Select(i => doc.Layers[i]).FirstOrDefault(layer => layer?.Name == name);

    /// <summary>Clicks a row's cell (the name cell unless told) with the primary button unless told, with Ctrl or Shift
    /// when told: the tree is focused, then pressed and released there. The host is pumped after.</summary>
    public static void Click(PluginHost host, ObjectOutlinerPanel panel, string row, GridColumn column = null, Keys modifiers = Keys.None, MouseButtons button = MouseButtons.Primary)
    {
        PluginHost.Tree(panel).ClickCell(RowIndex(panel, row), column ?? NameColumn(panel), button, modifiers);
        host.Pump();
    }
}
