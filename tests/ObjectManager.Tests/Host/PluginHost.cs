using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObjectManager.Tests;

/// <summary>
/// Plays the host for one test: the headless Eto platform, the host stand-in with the plug-in loaded as
/// Rhino loads it, and documents opened from .3dm files. Exceptions the host caught from the plug-in's
/// code fail the test when it ends.
/// </summary>
internal sealed class PluginHost : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("outliner-tests").FullName;
    private int _files;

    public PluginHost()
    {
        HeadlessPlatform.Start();
        HeadlessPlatform.Reset();
        HostStandIn.Errors.Clear();
        HostStandIn.Output = Output;
        Assert.True(HostStandIn.LoadPlugIn(Plugin, out var error), error);
    }

    public ObjectManagerPlugin Plugin { get; } = new();

    public StringWriter Output { get; } = new();

    public string NewPath() => Path.Combine(_folder, $"model{++_files}.3dm");

    /// <summary>Writes the model to a .3dm and opens it as the active document.</summary>
    public RhinoDoc Open(File3dm model)
    {
        var path = NewPath();
        Assert.True(model.Write(path, 8));
        var doc = HostStandIn.OpenDocument(path);
        Pump();
        return doc;
    }

    public void Pump()
    {
        HostStandIn.RaiseIdle();
        HeadlessPlatform.Pump();
    }

    /// <summary>Types a command on the host's command line, then lets the UI catch up.</summary>
    public bool Run(string script)
    {
        var result = RhinoApp.RunScript(script, true);
        Pump();
        return result;
    }

    public ObjectOutlinerPanel OpenPanel(RhinoDoc doc)
    {
        Assert.True(Run("ObjectOutliner"));
        var panel = Panels.GetPanel<ObjectOutlinerPanel>(doc.RuntimeSerialNumber);
        Assert.NotNull(panel);
        return panel;
    }

    public static TreeGridView Tree(ObjectOutlinerPanel panel) => panel.Find<TreeGridView>();

    /// <summary>The tree's visible rows as the user reads them: names indented two spaces a level.</summary>
    public static List<string> Rows(ObjectOutlinerPanel panel) =>
        Tree(panel).VisibleRows().OfType<TreeGridItem>()
            .Select(row => new string(' ', 2 * Depth(row)) + row.Values[1])
            .ToList();

    public static TreeGridItem Row(ObjectOutlinerPanel panel, string name) =>
        Tree(panel).VisibleRows().OfType<TreeGridItem>().First(row => Equals(row.Values[1], name));

    private static int Depth(TreeGridItem row)
    {
        var depth = 0;
        for (var parent = row.Parent; parent is TreeGridItem; parent = parent.Parent)
            depth++;
        return depth;
    }

    public void Dispose()
    {
        var errors = HostStandIn.Errors.ToList();
        HostStandIn.Shutdown();
        HostStandIn.Output = null;
        Directory.Delete(_folder, true);
        Assert.Empty(errors);
    }
}

/// <summary>Models written with Rhino3dm, as a user would have saved them.</summary>
internal static class Models
{
    /// <summary>
    /// Layers Parts (with sublayer Details) and Frame; two unnamed circles in one group and an unnamed
    /// rectangle under Parts; a box named "Housing" and an unnamed box on Frame; a "Bolt" block instance.
    /// </summary>
    public static File3dm Sample()
    {
        var model = new File3dm();
        model.AllLayers.Add(new Layer { Name = "Parts" });
        var parts = model.AllLayers.FindName("Parts", Guid.Empty);
        model.AllLayers.Add(new Layer { Name = "Details", ParentLayerId = parts.Id });
        var details = model.AllLayers.FindName("Details", parts.Id);
        model.AllLayers.Add(new Layer { Name = "Frame" });
        var frame = model.AllLayers.FindName("Frame", Guid.Empty);

        model.AllGroups.AddGroup();
        var grouped = new ObjectAttributes { LayerIndex = parts.Index };
        grouped.AddToGroup(0);
        model.Objects.AddCircle(new Circle(Plane.WorldXY, 5), grouped);
        model.Objects.AddCircle(new Circle(new Point3d(20, 0, 0), 3), grouped);
        model.Objects.AddPolyline(
            new Polyline(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0), new Point3d(0, 5, 0), new Point3d(0, 0, 0) }),
            new ObjectAttributes { LayerIndex = details.Index });
        model.Objects.AddBrep(Box(0), new ObjectAttributes { LayerIndex = frame.Index, Name = "Housing" });
        model.Objects.AddBrep(Box(10), new ObjectAttributes { LayerIndex = frame.Index });

        var bolt = model.AllInstanceDefinitions.Add("Bolt", "", Point3d.Origin, new GeometryBase[] { new LineCurve(Point3d.Origin, new Point3d(0, 0, 5)) });
        model.Objects.AddInstanceObject(bolt, Transform.Translation(30, 0, 0), new ObjectAttributes { LayerIndex = frame.Index });
        return model;
    }

    public static Brep Box(double x) => new Box(new BoundingBox(x, 0, 0, x + 4, 4, 4)).ToBrep();
}
