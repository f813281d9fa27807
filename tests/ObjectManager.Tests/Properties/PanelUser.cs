using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ObjectManager.Tests.Properties;

/// <summary>The user's gestures on the panel's tree that these tests share: clicks on a row's cells and its context menu.</summary>
internal static class PanelUser
{
    /// <summary>The sample model with the linetypes a user's template would bring.</summary>
    public static File3dm SampleWithLinetypes()
    {
        var model = Models.Sample();
        foreach (var (name, segments) in new[] { ("Dashed", new[] { 1.0, -0.5 }), ("Hidden", new[] { 0.5, -0.25 }) })
        {
            var linetype = new Linetype { Name = name };
            linetype.SetSegments(segments);
            model.AllLinetypes.Add(linetype);
        }
        return model;
    }

    public static GridColumn Column(ObjectOutlinerPanel panel, string toolTip) =>
        PluginHost.Tree(panel).Columns.First(column => column.HeaderToolTip == toolTip);

    public static GridColumn NameColumn(ObjectOutlinerPanel panel) => PluginHost.Tree(panel).DisplayedColumns()[0];

    public static int RowIndex(ObjectOutlinerPanel panel, string name) =>
        PluginHost.Tree(panel).RowOf(PluginHost.Row(panel, name));

    /// <summary>The first row that refers to the named object from elsewhere ("name  [layer]").</summary>
    public static int ReferenceRowIndex(ObjectOutlinerPanel panel, string name) =>
        PluginHost.Tree(panel).VisibleRows().OfType<TreeGridItem>().ToList().FindIndex(row =>
            row.Tag is OutlinerNodeReference { IsObjectReference: true } && ((string)row.Values[1]).StartsWith(name + "  ["));

    /// <summary>Clicks a row's cell (the name cell unless told), with Ctrl or Shift when told.</summary>
    public static void Click(PluginHost host, ObjectOutlinerPanel panel, string row, GridColumn column = null, Keys modifiers = Keys.None)
    {
        PluginHost.Tree(panel).ClickCell(RowIndex(panel, row), column ?? NameColumn(panel), MouseButtons.Primary, modifiers);
        host.Pump();
    }

    /// <summary>Right-clicks a row's name cell and clicks the item of the menu the panel showed.</summary>
    public static void Menu(PluginHost host, ObjectOutlinerPanel panel, string row, string item) => Menu(host, panel, RowIndex(panel, row), item);

    public static void Menu(PluginHost host, ObjectOutlinerPanel panel, int row, string item)
    {
        ShowMenu(host, panel, row);
        HeadlessUser.ClickMenuItem(item);
        host.Pump();
    }

    public static ContextMenu ShowMenu(PluginHost host, ObjectOutlinerPanel panel, string row) => ShowMenu(host, panel, RowIndex(panel, row));

    public static ContextMenu ShowMenu(PluginHost host, ObjectOutlinerPanel panel, int row)
    {
        PluginHost.Tree(panel).ClickCell(row, NameColumn(panel), MouseButtons.Alternate);
        host.Pump();
        return HeadlessPlatform.ShownMenu ?? throw new InvalidOperationException($"no menu for {row}");
    }

    public static Layer Layer(RhinoDoc doc, string name) =>
        Enumerable.Range(0, doc.Layers.Count).Select(i => doc.Layers[i]).First(layer => layer?.Name == name);

    public static RhinoObject[] ObjectsOn(RhinoDoc doc, string layer) => doc.Objects.FindByLayer(Layer(doc, layer));
}
