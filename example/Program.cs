// The start: a plug-in is started by its host, so this program does the host's part and no more. It starts the
// headless Eto platform and the host stand-in, loads the plug-in, opens the .3dm named on the command line (or a
// new document), then reads typed commands from standard input as Rhino's command line would, pumps the UI
// after each, and prints what the host printed and the open panel's rows.
using Eto.Forms;
using Eto.Headless;
using ObjectManager;
using Rhino;
using Rhino.Runtime;
using Rhino.UI;

HeadlessPlatform.Start();
if (!HostStandIn.LoadPlugIn(new ObjectManagerPlugin(), out var error))
{
    Console.Error.WriteLine(error);
    return 1;
}

var path = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
var doc = path != null && File.Exists(path) ? HostStandIn.OpenDocument(path) : HostStandIn.NewDocument();
Pump();
Console.Write("Command: ");
for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    line = line.Trim();
    if (line.Equals("Exit", StringComparison.OrdinalIgnoreCase))
        break;
    if (line.StartsWith("Save", StringComparison.OrdinalIgnoreCase))
    {
        var target = line.Length > 4 ? Path.GetFullPath(line[4..].Trim()) : path;
        if (target == null)
            Console.WriteLine("Save needs a file name for a new document: Save model.3dm");
        else
            Console.WriteLine(HostStandIn.SaveDocument(doc, path = target) ? $"Saved {target}" : $"Could not save {target}");
    }
    else
    {
        RhinoApp.RunScript(doc.RuntimeSerialNumber, line, true);
    }
    Pump();
    PrintPanelRows(doc);
    Console.Write("Command: ");
}

HostStandIn.Shutdown();
return 0;

static void Pump()
{
    HostStandIn.RaiseIdle();
    HeadlessPlatform.Pump();
}

static void PrintPanelRows(RhinoDoc doc)
{
    var tree = Panels.GetPanel<ObjectOutlinerPanel>(doc.RuntimeSerialNumber)?.Find<TreeGridView>();
    if (tree == null)
        return;
    Console.WriteLine("Object Outliner:");
    foreach (var row in tree.VisibleRows().OfType<TreeGridItem>())
    {
        var depth = 0;
        for (var parent = row.Parent; parent is TreeGridItem; parent = parent.Parent)
            depth++;
        // Layer rows carry their object count after the named values.
        var count = row.Values.Length > 17 && row.Values[17] is int objects && objects > 0 ? $" ({objects})" : "";
        Console.WriteLine($"{new string(' ', 2 + depth * 2)}{row.Values[1]}{count}");
    }
}
