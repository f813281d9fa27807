using Eto.Drawing;
using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ObjectManager.Tests;

/// <summary>A panel open on a document opened from a .3dm, and the gestures the edit tests play on it.</summary>
internal sealed class EditsUser : IDisposable
{
    public EditsUser(File3dm model = null)
    {
        Doc = Host.Open(model ?? Models.Sample());
        Panel = Host.OpenPanel(Doc);
        Tree = PluginHost.Tree(Panel);
    }

    public PluginHost Host { get; } = new();
    public RhinoDoc Doc { get; }
    public ObjectOutlinerPanel Panel { get; }
    public TreeGridView Tree { get; }

    public List<string> Rows => PluginHost.Rows(Panel);
    public TreeGridItem Row(string name) => PluginHost.Row(Panel, name);
    public int RowIndex(string name) => PanelGestures.RowIndex(Panel, name);
    public GridColumn Column(string toolTip) => PanelGestures.Column(Panel, toolTip);
    public GridColumn NameColumn => PanelGestures.NameColumn(Panel);

    public Button ToolButton(string toolTip) => Panel.Find<Button>(button => button.ToolTip == toolTip);

    public void Click(Control control)
    {
        control.UserClick();
        Host.Pump();
    }

    /// <summary>Clicks the rows' names, the first alone and the others with Ctrl held so that they join the selection;
    /// the host is pumped once, after the last.</summary>
    public void Select(params string[] names)
    {
        for (var i = 0; i < names.Length; i++)
            Tree.ClickCell(RowIndex(names[i]), NameColumn, MouseButtons.Primary, i == 0 ? Keys.None : Keys.Control);
        Host.Pump();
    }

    public void ClickCell(string name, GridColumn column) => PanelGestures.Click(Host, Panel, name, column);

    /// <summary>Right-clicks a row's name (or the blank area under the rows) and clicks an item of the menu shown, with
    /// no pump between the right-click and the item (unlike PanelUser.Menu).</summary>
    public void Menu(string name, string item)
    {
        var point = name == null
            ? new PointF(10, Tree.RowHeight * (Tree.VisibleRows().Count + 2) + 5)
            : Tree.CellPoint(RowIndex(name), NameColumn);
        Tree.ClickAt(point, MouseButtons.Alternate);
        HeadlessUser.ClickMenuItem(item);
        Host.Pump();
    }

    /// <summary>Double-clicks a row's name to open the inline editor.</summary>
    public void DoubleClick(string name)
    {
        Tree.DoubleClickCell(RowIndex(name), NameColumn);
        Host.Pump();
    }

    /// <summary>Types a name into the open inline editor and commits it.</summary>
    public void Type(string text)
    {
        Tree.CommitEdit(text);
        Host.Pump();
    }

    public Layer Layer(string name) => PanelGestures.Layer(Doc, name);

    public RhinoObject Object(string rowName) => Doc.Objects.FindId(PanelGestures.Id(Panel, rowName));

    public void Dispose() => Host.Dispose();
}

/// <summary>Models for the edit tests, written with Rhino3dm.</summary>
internal static class EditModels
{
    /// <summary>
    /// Layers Default (current, first), Old with the empty sublayer Older, and Kept. On Default two unnamed
    /// circles in one group and a box "Scrap"; on Kept a box "Crate".
    /// </summary>
    public static File3dm Workshop()
    {
        var model = new File3dm();
        var defaultLayer = AddLayer(model, "Default", Guid.Empty);
        var old = AddLayer(model, "Old", Guid.Empty);
        AddLayer(model, "Older", old.Id);
        var kept = AddLayer(model, "Kept", Guid.Empty);
        model.AllGroups.AddGroup();
        var grouped = new ObjectAttributes { LayerIndex = defaultLayer.Index };
        grouped.AddToGroup(0);
        model.Objects.AddCircle(new Circle(Plane.WorldXY, 5), grouped);
        model.Objects.AddCircle(new Circle(new Point3d(20, 0, 0), 3), grouped);
        model.Objects.AddBrep(Models.Box(0), new ObjectAttributes { LayerIndex = defaultLayer.Index, Name = "Scrap" });
        model.Objects.AddBrep(Models.Box(10), new ObjectAttributes { LayerIndex = kept.Index, Name = "Crate" });
        return model;
    }

    /// <summary>The sample model with a second group, of two lines on Frame.</summary>
    public static File3dm SampleWithTwoGroups()
    {
        var model = Models.Sample();
        model.AllGroups.AddGroup();
        var grouped = new ObjectAttributes { LayerIndex = model.AllLayers.FindName("Frame", Guid.Empty).Index };
        grouped.AddToGroup(1);
        model.Objects.AddLine(new Point3d(0, 10, 0), new Point3d(5, 10, 0), grouped);
        model.Objects.AddLine(new Point3d(0, 12, 0), new Point3d(5, 12, 0), grouped);
        return model;
    }

    public static Layer AddLayer(File3dm model, string name, Guid parentId)
    {
        model.AllLayers.Add(new Layer { Name = name, ParentLayerId = parentId });
        return model.AllLayers.FindName(name, parentId);
    }
}
