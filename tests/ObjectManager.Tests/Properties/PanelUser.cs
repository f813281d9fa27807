using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ObjectManager.Tests.Properties;

/// <summary>The user's gestures on the panel's tree that these tests share beyond PanelGestures: a row's context menu.</summary>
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

    /// <summary>The first row that refers to the named object from elsewhere ("name  [layer]").</summary>
    public static int ReferenceRowIndex(ObjectOutlinerPanel panel, string name) =>
        PluginHost.Tree(panel).VisibleRows().OfType<TreeGridItem>().ToList().FindIndex(row =>
            row.Tag is OutlinerNodeReference { IsObjectReference: true } && ((string)row.Values[1]).StartsWith(name + "  ["));

    /// <summary>Right-clicks a row's name cell and clicks the item of the menu the panel showed.</summary>
    public static void Menu(PluginHost host, ObjectOutlinerPanel panel, string row, string item) => Menu(host, panel, PanelGestures.RowIndex(panel, row), item);

    public static void Menu(PluginHost host, ObjectOutlinerPanel panel, int row, string item)
    {
        ShowMenu(host, panel, row);
        HeadlessUser.ClickMenuItem(item);
        host.Pump();
    }

    public static ContextMenu ShowMenu(PluginHost host, ObjectOutlinerPanel panel, string row) => ShowMenu(host, panel, PanelGestures.RowIndex(panel, row));

    /// <summary>Right-clicks a row's name cell as a click does (focus, press, release), pumps the host and returns the menu shown.</summary>
    public static ContextMenu ShowMenu(PluginHost host, ObjectOutlinerPanel panel, int row)
    {
        PluginHost.Tree(panel).ClickCell(row, PanelGestures.NameColumn(panel), MouseButtons.Alternate);
        host.Pump();
        return HeadlessPlatform.ShownMenu ?? throw new InvalidOperationException($"no menu for {row}");
    }

    /// <summary>The objects on the layer of that name, which must exist.</summary>
    public static RhinoObject[] ObjectsOn(RhinoDoc doc, string layer) =>
        doc.Objects.FindByLayer(PanelGestures.Layer(doc, layer) ?? throw new InvalidOperationException($"no layer '{layer}'"));
}
