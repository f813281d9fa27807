// Stand-in for the host program's RhinoCommon API: Rhino.Commands (Command, SelCommand, command styles and
// results, the BeginCommand/EndCommand/UndoRedo events and their arguments). RhinoApp.RunScript runs commands.
using System.Reflection;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Rhino.Commands;

public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }

public enum RunMode { Interactive = 0, Scripted = 1 }

[Flags]
public enum Style { None = 0, Hidden = 1, ScriptRunner = 2, Transparent = 4, DoNotRepeat = 8, NotUndoable = 16 }

[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandStyleAttribute : Attribute
{
    public CommandStyleAttribute(Style styles) => Styles = styles;
    public Style Styles { get; }
}

public abstract class Command
{
    /// <summary>Commands by English name: the host's own and those of loaded plug-ins.</summary>
    internal static readonly Dictionary<string, Command> Registry = new(StringComparer.OrdinalIgnoreCase);

    public abstract string EnglishName { get; }
    public virtual string LocalName => EnglishName;
    public Guid Id => GetType().GUID;
    public PlugIn PlugIn { get; internal set; }
    internal Style Styles => GetType().GetCustomAttribute<CommandStyleAttribute>()?.Styles ?? Style.None;

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

    public static event EventHandler<CommandEventArgs> BeginCommand;
    public static event EventHandler<CommandEventArgs> EndCommand;
    public static event EventHandler<UndoRedoEventArgs> UndoRedo;

    internal static void RaiseBegin(RhinoDoc doc, Command command) => HostStandIn.Invoke(BeginCommand, doc, new CommandEventArgs(command, doc, Result.Success));
    internal static void RaiseEnd(RhinoDoc doc, Command command, Result result) => HostStandIn.Invoke(EndCommand, doc, new CommandEventArgs(command, doc, result));
    internal static void RaiseUndoRedo(RhinoDoc doc, UndoRedoEventArgs e) => HostStandIn.Invoke(UndoRedo, doc, e);
}

/// <summary>A command that selects the document's selectable objects that SelFilter accepts.</summary>
public abstract class SelCommand : Command
{
    public bool BeQuiet { get; set; }
    public bool TestLights { get; set; }
    /// <summary>
    /// TestGrips is never read in this stub, so no grips become candidates when it is set;
    /// RhinoCommon's SelCommand tests grips when this property is true.
    /// </summary>
    public bool TestGrips { get; set; }

    protected abstract bool SelFilter(RhinoObject rhObj);

    protected sealed override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var candidates = doc.Objects.GetObjectList(new ObjectEnumeratorSettings { IncludeLights = TestLights, LockedObjects = false });
        int count = candidates.Count(o => o.IsSelectable(false, false, false, false) && SelFilter(o) && o.Select(true) == 1);
        if (!BeQuiet)
            RhinoApp.WriteLine(count == 0 ? "No objects added to selection." : count == 1 ? "1 object added to selection." : $"{count} objects added to selection.");
        return Result.Success;
    }
}

public class CommandEventArgs : EventArgs
{
    internal CommandEventArgs(Command command, RhinoDoc doc, Result result)
    {
        CommandEnglishName = command.EnglishName;
        CommandLocalName = command.LocalName;
        CommandResult = result;
        Document = doc;
        DocumentRuntimeSerialNumber = doc.RuntimeSerialNumber;
    }

    public string CommandEnglishName { get; }
    public string CommandLocalName { get; }
    public Result CommandResult { get; }
    public RhinoDoc Document { get; }
    public uint DocumentRuntimeSerialNumber { get; }
}

/// <summary>Raised as undo records are recorded (begin, before end, end) and as they are undone or redone.</summary>
public class UndoRedoEventArgs : EventArgs
{
    internal UndoRedoEventArgs(uint serial, bool beginRecording = false, bool beforeEndRecording = false, bool endRecording = false,
        bool beginUndo = false, bool endUndo = false, bool beginRedo = false, bool endRedo = false)
    {
        UndoSerialNumber = serial;
        IsBeginRecording = beginRecording;
        IsBeforeEndRecording = beforeEndRecording;
        IsEndRecording = endRecording;
        IsBeginUndo = beginUndo;
        IsEndUndo = endUndo;
        IsBeginRedo = beginRedo;
        IsEndRedo = endRedo;
    }

    public uint UndoSerialNumber { get; }
    public bool IsBeginRecording { get; }
    public bool IsBeforeEndRecording { get; }
    public bool IsEndRecording { get; }
    public bool IsBeginUndo { get; }
    public bool IsEndUndo { get; }
    public bool IsBeginRedo { get; }
    public bool IsEndRedo { get; }
}

public class CustomUndoEventArgs : EventArgs
{
    internal CustomUndoEventArgs(RhinoDoc doc, string description, object tag)
    {
        Document = doc;
        ActionDescription = description;
        Tag = tag;
    }

    public RhinoDoc Document { get; }
    public string ActionDescription { get; }
    public object Tag { get; }
}
