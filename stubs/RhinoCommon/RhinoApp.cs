// Stand-in for the host program's RhinoCommon API: Rhino.RhinoApp (the command line: WriteLine, RunScript,
// SetFocusToMainWindow, the AppSettingsChanged and Idle events) and the host's own commands that RunScript
// runs besides the plug-ins' commands: SelID, Isolate, IsolateLock, Unisolate, UnisolateLock, Undo, Redo,
// Copy, Box and ExtrudeCrv.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Rhino;

public static class RhinoApp
{
    public static void WriteLine(string message) => HostStandIn.Output.WriteLine(message);
    public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));
    public static void Write(string message) => HostStandIn.Output.Write(message);

    public static bool RunScript(string script, bool echo) => RunScript(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, script, echo);

    /// <summary>Runs the script's commands on the document as typed on the command line; false when a command is unknown.</summary>
    public static bool RunScript(uint documentSerialNumber, string script, bool echo) =>
        HostCommands.RunScript(RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber), script, echo);

    public static void SetFocusToMainWindow() => SetFocusToMainWindow(RhinoDoc.ActiveDoc);
    public static void SetFocusToMainWindow(RhinoDoc doc) => HostStandIn.FocusedDocument = doc;

    public static event EventHandler AppSettingsChanged;
    public static event EventHandler Idle;

    internal static void RaiseIdle() => HostStandIn.Invoke(Idle, null, EventArgs.Empty);
    internal static void RaiseAppSettingsChanged() => HostStandIn.Invoke(AppSettingsChanged, null, EventArgs.Empty);
}

/// <summary>
/// The command line. A script is a list of words: command names (a leading '_', '-' or "'" is dropped),
/// "SelID &lt;id&gt;", "Enter" (or an empty script) to finish the command waiting in its getter, "Escape" or
/// "!" to cancel it. A command runs between Command.BeginCommand and Command.EndCommand inside an undo record.
/// A host command that takes objects uses the selected ones; with none it starts a GetObject and waits: then
/// it is still running, objects selected (SelID, a selecting command) are picked, and Enter finishes it.
/// </summary>
internal static class HostCommands
{
    internal sealed class Waiting
    {
        public Command Command;
        public GetObject Getter;
        public Func<Result> Continue;
        public uint UndoRecord;
    }

    sealed class HostCommand : Command
    {
        readonly string _name, _prompt;
        readonly ObjectType? _inputs;
        readonly Func<RhinoDoc, RhinoObject[], Result> _run;

        public HostCommand(string name, Func<RhinoDoc, RhinoObject[], Result> run, bool undoable = true, ObjectType? inputs = null, string prompt = null)
        {
            _name = name;
            _run = run;
            Undoable = undoable;
            _inputs = inputs;
            _prompt = prompt;
        }

        public bool Undoable { get; }
        public override string EnglishName => _name;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (_inputs == null)
                return _run(doc, Array.Empty<RhinoObject>());
            var getter = new GetObject { GeometryFilter = _inputs.Value };
            doc.ActiveGetter = getter;
            doc.ActiveGetterOwner = this;
            foreach (var o in doc.Objects.GetSelectedObjects(false, false))
                getter.TryAdd(o);
            if (getter.ObjectCount > 0)
            {
                getter.ObjectsWerePreselected = true;
                return _run(doc, getter.Picked);
            }
            RhinoApp.WriteLine(_prompt + ". Press Enter when done");
            doc.Waiting = new Waiting { Command = this, Getter = getter, Continue = () => _run(doc, getter.Picked) };
            return Result.Nothing;
        }
    }

    static uint s_transformSerial;

    static HostCommands()
    {
        var commands = new[]
        {
            new HostCommand("Undo", (d, _) => UndoRedo(d, false), undoable: false),
            new HostCommand("Redo", (d, _) => UndoRedo(d, true), undoable: false),
            new HostCommand("Isolate", (d, keep) => Isolate(d, keep, false), inputs: ObjectType.AnyObject, prompt: "Select objects to isolate"),
            new HostCommand("IsolateLock", (d, keep) => Isolate(d, keep, true), inputs: ObjectType.AnyObject, prompt: "Select objects to isolate"),
            new HostCommand("Unisolate", (d, _) => Unisolate(d, false)),
            new HostCommand("UnisolateLock", (d, _) => Unisolate(d, true)),
            new HostCommand("Copy", Copy, inputs: ObjectType.AnyObject, prompt: "Select objects to copy"),
            new HostCommand("Box", (d, _) => d.Objects.AddObject(Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1, 1, 1)), null, null) != null ? Result.Success : Result.Failure),
            new HostCommand("ExtrudeCrv", ExtrudeCurves, inputs: ObjectType.Curve, prompt: "Select curves to extrude"),
        };
        foreach (var command in commands)
            Command.Registry[command.EnglishName] = command;
    }

    internal static bool RunScript(RhinoDoc doc, string script, bool echo)
    {
        if (doc == null || script == null || HostStandIn.Busy)
            return false;
        if (echo)
            RhinoApp.WriteLine(script);
        var words = script.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return Finish(doc, cancel: false);
        bool ran = true;
        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            if (word.StartsWith('!'))
            {
                Finish(doc, cancel: true);
                word = word[1..];
            }
            string name = word.TrimStart('_', '-', '\'');
            if (name.Length == 0)
                continue;
            if (name.Equals("Enter", StringComparison.OrdinalIgnoreCase))
                Finish(doc, cancel: false);
            else if (name.Equals("Escape", StringComparison.OrdinalIgnoreCase) || name.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                Finish(doc, cancel: true);
            else if (name.Equals("SelID", StringComparison.OrdinalIgnoreCase))
            {
                string id = i + 1 < words.Length ? words[++i] : null;
                Run(doc, new HostCommand("SelID", (d, _) => SelectById(d, id), undoable: false));
            }
            else if (Command.Registry.TryGetValue(name, out var command))
                Run(doc, command);
            else
            {
                RhinoApp.WriteLine($"Unknown command: {word}");
                ran = false;
            }
        }
        return ran;
    }

    internal static Result Run(RhinoDoc doc, Command command)
    {
        bool undoable = (command.Styles & Style.NotUndoable) == 0 && command is not HostCommand { Undoable: false };
        uint record = undoable ? doc.BeginUndoRecord(command.EnglishName) : 0;
        doc.CommandDepth++;
        Command.RaiseBegin(doc, command);
        var waitingBefore = doc.Waiting;
        Result result;
        try
        {
            result = command.Run(doc, RunMode.Scripted);
        }
        catch (Exception ex)
        {
            HostStandIn.Report(ex);
            result = Result.Failure;
        }
        if (doc.Waiting != null && doc.Waiting != waitingBefore)
        {
            doc.Waiting.UndoRecord = record;   // still running: Finish ends it
            return result;
        }
        End(doc, command, result, record);
        return result;
    }

    static void End(RhinoDoc doc, Command command, Result result, uint record)
    {
        Command.RaiseEnd(doc, command, result);
        doc.CommandDepth--;
        if (doc.ActiveGetterOwner == command)
        {
            doc.ActiveGetter = null;
            doc.ActiveGetterOwner = null;
        }
        if (record != 0)
            doc.EndUndoRecord(record);
    }

    /// <summary>Finishes (or cancels) the command waiting in its getter; with no objects picked it is cancelled.</summary>
    internal static bool Finish(RhinoDoc doc, bool cancel)
    {
        var waiting = doc.Waiting;
        if (waiting == null)
            return true;
        doc.Waiting = null;
        var result = Result.Cancel;
        if (!cancel && waiting.Getter.ObjectCount > 0)
        {
            try
            {
                result = waiting.Continue();
            }
            catch (Exception ex)
            {
                HostStandIn.Report(ex);
                result = Result.Failure;
            }
        }
        End(doc, waiting.Command, result, waiting.UndoRecord);
        return true;
    }

    static Result UndoRedo(RhinoDoc doc, bool redo)
    {
        if (doc.UndoRedo(redo))
            return Result.Success;
        RhinoApp.WriteLine(redo ? "Nothing to redo." : "Nothing to undo.");
        return Result.Nothing;
    }

    static Result SelectById(RhinoDoc doc, string text)
    {
        var o = Guid.TryParse(text, out var id) ? doc.Objects.FindId(id) : null;
        if (o == null || o.Select(true) != 1)
        {
            RhinoApp.WriteLine($"No selectable object with id {text}.");
            return Result.Nothing;
        }
        doc.Waiting?.Getter.TryAdd(o);
        return Result.Success;
    }

    /// <summary>Hides (or locks) every object that is not to be isolated, and remembers them for Unisolate.</summary>
    static Result Isolate(RhinoDoc doc, RhinoObject[] keep, bool lockMode)
    {
        var kept = keep.Select(o => o.Id).ToHashSet();
        var suppressed = lockMode ? doc.IsolatedLocked : doc.IsolatedHidden;
        foreach (var o in doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true, IncludeLights = true }).Where(o => !kept.Contains(o.Id)))
            if (lockMode ? doc.Objects.Lock(o.Id, true) : doc.Objects.Hide(o.Id, true))
                suppressed.Add(o.Id);
        return Result.Success;
    }

    static Result Unisolate(RhinoDoc doc, bool lockMode)
    {
        var suppressed = lockMode ? doc.IsolatedLocked : doc.IsolatedHidden;
        foreach (var id in suppressed.ToList())
            _ = lockMode ? doc.Objects.Unlock(id, true) : doc.Objects.Show(id, true);
        suppressed.Clear();
        return Result.Success;
    }

    /// <summary>Duplicates the objects in place; the copies arrive in their sources' groups, then the copies of a group's
    /// members leave it for a new group.</summary>
    static Result Copy(RhinoDoc doc, RhinoObject[] sources)
    {
        uint transform = ++s_transformSerial;
        doc.RaiseBeforeTransform(sources, copy: true, transform);
        var groups = new Dictionary<int, List<Guid>>();
        foreach (var source in sources)
        {
            var attributes = source.Attributes;
            attributes.ObjectId = Guid.Empty;
            var copy = doc.Objects.AddObject(source.Geometry, attributes, null);
            foreach (int group in attributes.GetGroupList() ?? Array.Empty<int>())
                (groups.TryGetValue(group, out var copies) ? copies : groups[group] = new List<Guid>()).Add(copy.Id);
        }
        foreach (var (group, copies) in groups)
        {
            foreach (var id in copies)
                doc.Objects.Edit(doc.Objects.FindId(id), a => a.RemoveFromGroup(group));
            doc.Groups.Add(copies);
        }
        doc.RaiseAfterTransform(transform);
        return Result.Success;
    }

    /// <summary>Extrudes each curve one unit along its plane's normal (or along Z); each output has a History record with its curve as parent.</summary>
    static Result ExtrudeCurves(RhinoDoc doc, RhinoObject[] curves)
    {
        foreach (var input in curves)
        {
            var curve = (Curve)input.Geometry;
            GeometryBase output = (GeometryBase)Extrusion.Create(curve, 1.0, curve.IsClosed) ?? SumSurface.Create(curve, new Vector3d(0, 0, 1));
            if (output == null || doc.Objects.AddObject(output, null, new[] { input.Id }) == null)
                RhinoApp.WriteLine("Unable to extrude a curve.");
        }
        return Result.Success;
    }
}
