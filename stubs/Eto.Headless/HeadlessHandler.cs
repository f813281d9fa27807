// Stand-in for the Eto platform that the host program supplies: the handler every Eto widget gets on this
// headless platform. It keeps what is set on it and returns it on get; a Behavior subclass adds what a
// real platform does for a given handler interface (see Behaviors.cs, TreeGrid.cs, Drawing.cs).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless;

/// <summary>A handler built for one Eto handler interface: a property store plus a <see cref="Behavior"/>.</summary>
public class HeadlessHandler : DispatchProxy
{
    static readonly ConcurrentDictionary<(Type, MethodInfo), MethodInfo> Own = new();

    /// <summary>The Eto handler interface this handler serves.</summary>
    public Type Interface { get; private set; }
    /// <summary>What was set on the handler, by property name (and what void Create methods were given, by parameter name).</summary>
    public Dictionary<string, object> Values { get; } = new();
    /// <summary>The behaviour that answers members it declares (same name and parameter types) before the store does.</summary>
    public Behavior Behavior { get; private set; }

    internal static object Create(Type handlerInterface)
    {
        var handler = (HeadlessHandler)Create(handlerInterface, typeof(HeadlessHandler));
        handler.Interface = handlerInterface;
        handler.Behavior = Behavior.For(handlerInterface);
        handler.Behavior.Handler = handler;
        return handler;
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
        var own = Own.GetOrAdd((Behavior.GetType(), method), key => key.Item1.GetMethod(key.Item2.Name,
            BindingFlags.Public | BindingFlags.Instance, key.Item2.GetParameters().Select(p => p.ParameterType).ToArray()));
        if (own != null && !method.IsGenericMethod)
        {
            try { return own.Invoke(Behavior, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
        }
        var name = method.Name;
        if (method.IsSpecialName && name.StartsWith("get_") && args.Length == 0)
            return Behavior.Get(name[4..], method.ReturnType);
        if (method.IsSpecialName && name.StartsWith("set_") && args.Length == 1)
        {
            Behavior.Set(name[4..], args[0], method.GetParameters()[0].ParameterType);
            if (name == "set_Widget") Behavior.Attached();
            return null;
        }
        var parameters = method.GetParameters();
        if (name.StartsWith("Create"))
        {
            // void Create(...) keeps its arguments on the handler; object Create(...) (shared handlers such as
            // Pen and SolidBrush) returns them as the new object's ControlObject.
            var state = method.ReturnType == typeof(void) ? Values : new Dictionary<string, object>();
            for (var i = 0; i < args.Length; i++)
                state[char.ToUpperInvariant(parameters[i].Name![0]) + parameters[i].Name[1..]] = args[i];
            return method.ReturnType == typeof(void) ? null : state;
        }
        // Shared handlers read and write an object's state: GetThickness(pen), SetColor(brush, color).
        if (args.Length > 0 && args[0] is IControlObjectSource { ControlObject: Dictionary<string, object> objectState })
        {
            if (name.StartsWith("Get") && args.Length == 1)
                return objectState.TryGetValue(name[3..], out var value) ? value : Behavior.Default(name[3..], method.ReturnType);
            if (name.StartsWith("Set") && args.Length == 2)
                objectState[name[3..]] = args[1];
        }
        return Behavior.Default(name, method.ReturnType);
    }
}

/// <summary>What a real platform does for one handler interface, beyond keeping values. Public members whose
/// name and parameter types match an interface member answer it; the rest goes to the store.</summary>
public class Behavior
{
    static readonly Dictionary<Type, Type> Map = new()
    {
        [typeof(Control.IHandler)] = typeof(ControlBehavior),
        [typeof(Window.IHandler)] = typeof(WindowBehavior),
        [typeof(TreeGridView.IHandler)] = typeof(TreeGridBehavior),
        [typeof(GridColumn.IHandler)] = typeof(ColumnBehavior),
        [typeof(NumericStepper.IHandler)] = typeof(NumericStepperBehavior),
        [typeof(ContextMenu.IHandler)] = typeof(ContextMenuBehavior),
        [typeof(MessageBox.IHandler)] = typeof(MessageBoxBehavior),
        [typeof(Application.IHandler)] = typeof(ApplicationBehavior),
        [typeof(UITimer.IHandler)] = typeof(TimerBehavior),
        [typeof(DataObject.IHandler)] = typeof(DataObjectBehavior),
        [typeof(Clipboard.IHandler)] = typeof(ClipboardBehavior),
        [typeof(DataFormats.IHandler)] = typeof(DataFormatsBehavior),
        [typeof(Screen.IHandler)] = typeof(ScreenBehavior),
        [typeof(Screen.IScreensHandler)] = typeof(ScreensBehavior),
        [typeof(Font.IHandler)] = typeof(FontBehavior),
        [typeof(FontFamily.IHandler)] = typeof(FontFamilyBehavior),
        [typeof(Graphics.IHandler)] = typeof(GraphicsBehavior),
        [typeof(Image.IHandler)] = typeof(ImageBehavior),
        [typeof(Icon.IHandler)] = typeof(IconBehavior),
        [typeof(IconFrame.IHandler)] = typeof(IconFrameBehavior),
        [typeof(SystemColors.IHandler)] = typeof(SystemColorsBehavior),
    };

    // What a real platform reports for a value nobody has set, by property name (used when the type fits).
    static readonly Dictionary<string, object> Defaults = new()
    {
        ["Visible"] = true, ["Enabled"] = true, ["SelectedIndex"] = -1, ["ShowHeader"] = true, ["AllowEmptySelection"] = true,
        ["RowHeight"] = 20, ["Opacity"] = 1.0, ["Interval"] = 1.0, ["Increment"] = 1.0, ["MinValue"] = double.MinValue,
        ["MaxValue"] = double.MaxValue, ["Closeable"] = true, ["Resizable"] = true, ["Maximizable"] = true, ["Minimizable"] = true,
        ["ShowInTaskbar"] = true, ["CanFocus"] = true, ["ShowActivated"] = true, ["TabStop"] = true, ["IsActive"] = true,
        ["IsMain"] = true, ["LogicalPixelSize"] = 1f, ["PointsPerPixel"] = 1f, ["Text"] = "", ["RecurseToChildren"] = true,
    };

    /// <summary>The handler this behaviour belongs to.</summary>
    public HeadlessHandler Handler { get; internal set; }
    internal Widget Widget => Handler.Values.GetValueOrDefault("Widget") as Widget;

    internal static Behavior For(Type handlerInterface)
    {
        for (var type = handlerInterface; type != null; type = type.DeclaringType?.BaseType?.GetNestedType("IHandler"))
            if (Map.TryGetValue(type, out var behavior))
                return (Behavior)Activator.CreateInstance(behavior)!;
        return new Behavior();
    }

    /// <summary>Called once Eto has handed the handler its widget.</summary>
    internal virtual void Attached() { }

    internal T Get<T>(string name) => (T)Get(name, typeof(T));

    internal object Get(string name, Type type)
    {
        if (Handler.Values.TryGetValue(name, out var value)) return value;
        value = Default(name, type);
        if (value != null && !type.IsValueType) Handler.Values[name] = value;
        return value;
    }

    internal void Set<T>(string name, T value) => Set(name, value, typeof(T));

    /// <summary>Stores a value; when it changed, raises what a real platform raises: the widget's On{name}Changed callback.</summary>
    internal void Set(string name, object value, Type type)
    {
        var old = Get(name, type);
        Handler.Values[name] = value;
        if (!Equals(old, value) && Widget != null) HeadlessPlatform.Raise(Widget, "On" + name + "Changed");
    }

    internal object Default(string name, Type type)
    {
        if (Defaults.TryGetValue(name, out var value) && type.IsInstanceOfType(value)) return value;
        if (type == typeof(Font)) return SystemFonts.Default();
        if (type == typeof(Color) && name.EndsWith("TextColor")) return SystemColors.ControlText;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) && name != "DataStore")
            return Array.CreateInstance(type.GetGenericArguments()[0], 0); // e.g. VisualControls: none of its own
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }

    internal static T Of<T>(Widget widget) where T : Behavior => (T)((HeadlessHandler)widget.Handler).Behavior;
}
