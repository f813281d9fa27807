// Stand-in for the Eto platform that the host program supplies: an Eto.Platform with no UI toolkit behind it.
// It registers a HeadlessHandler for every handler interface in Eto.dll, runs AsyncInvoke work and started
// UITimers when pumped, and records what was shown (menus, message boxes, dialogs, forms, drags) for the
// one who plays the user (see HeadlessUser).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless;

/// <summary>A message box that was shown and the answer it got.</summary>
public sealed record HeadlessMessage(string Text, string Caption, MessageBoxType Type, MessageBoxButtons Buttons, DialogResult Result);

/// <summary>A drag in progress, started by <c>Control.DoDragDrop</c> or <see cref="HeadlessUser.BeginDrag"/>.</summary>
public sealed class HeadlessDrag
{
    public Control Source { get; init; }
    public DataObject Data { get; init; }
    public DragEffects AllowedEffects { get; init; }
    /// <summary>The control the pointer is over, and the effect it accepted in its last DragOver.</summary>
    public Control Target { get; internal set; }
    public DragEffects Effects { get; internal set; }
    internal bool Dropping;
    internal PointF Location;
    internal Keys Modifiers;
}

public sealed class HeadlessPlatform : Platform
{
    static readonly object Gate = new();
    static readonly ConcurrentDictionary<(Type, string, Type), MethodInfo> Callbacks = new();
    internal static readonly ConcurrentQueue<Action> Work = new();
    internal static readonly List<UITimer> Timers = new();

    public HeadlessPlatform()
    {
        foreach (var type in typeof(Platform).Assembly.GetExportedTypes())
            if (type.IsInterface && type.IsNested && type.Name.EndsWith("Handler") && !type.ContainsGenericParameters)
                typeof(HeadlessPlatform).GetMethod(nameof(Register), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(type).Invoke(this, null);
    }

    // Typed, because Platform.Find<T>() (used for Matrix and GraphicsPath) casts the factory to Func<T>.
    void Register<T>() where T : class => Add(() => (T)HeadlessHandler.Create(typeof(T)));

    public override string ID => "Headless";
    public override bool IsDesktop => true;
    /// <summary>No feature flags: in particular <c>CustomCell.SupportsControlView</c> is false.</summary>
    public override PlatformFeatures SupportedFeatures => PlatformFeatures.None;

    /// <summary>Makes this the Eto platform and creates <c>Application.Instance</c> on it; safe to call repeatedly.</summary>
    public static HeadlessPlatform Start()
    {
        lock (Gate)
        {
            var platform = Instance as HeadlessPlatform ?? new HeadlessPlatform();
            if (Application.Instance == null) new Application(platform);
            return platform;
        }
    }

    /// <summary>Runs queued AsyncInvoke work and fires every started UITimer (all count as due, shortest interval
    /// first), round after round until a round finds nothing to do or <paramref name="maxRounds"/> is reached.
    /// Returns how many work items and timer ticks ran.</summary>
    public static int Pump(int maxRounds = 100)
    {
        // A drag resting over a target gets DragOver again, as platforms repeat it while the pointer is held still.
        var done = HeadlessUser.RepeatDragOver() ? 1 : 0;
        for (var round = 0; round < maxRounds; round++)
        {
            var before = done;
            for (var n = Work.Count; n > 0 && Work.TryDequeue(out var work); n--, done++) work();
            foreach (var timer in Timers.OrderBy(t => t.Interval).ToList())
                if (Timers.Contains(timer)) { Callback<UITimer.ICallback>(timer).OnElapsed(timer, EventArgs.Empty); done++; }
            if (done == before || IsIdle) break;
        }
        return done;
    }

    /// <summary>True when no AsyncInvoke work is queued and no UITimer is started.</summary>
    public static bool IsIdle => Work.IsEmpty && Timers.Count == 0;
    /// <summary>The UITimers started and not stopped.</summary>
    public static IReadOnlyList<UITimer> RunningTimers => Timers.ToList();

    /// <summary>The context menu on screen (null once an item was clicked or it was closed), every menu shown so far,
    /// and where the last one was shown (relative to <see cref="ShownMenuOwner"/>).</summary>
    public static ContextMenu ShownMenu { get; internal set; }
    public static List<ContextMenu> ShownMenus { get; } = new();
    public static Control ShownMenuOwner { get; internal set; }
    public static PointF? ShownMenuLocation { get; internal set; }

    /// <summary>Every message box shown, and the answer the next one gets (used once; by default the box's default
    /// button: OK, or Yes for Yes/No boxes).</summary>
    public static List<HeadlessMessage> Messages { get; } = new();
    public static DialogResult? NextMessageBoxResult { get; set; }

    /// <summary>Called inside <c>Dialog.ShowModal</c> to play the user: fill the dialog and press a button (or
    /// <c>Close</c> it). A dialog still open afterwards is closed, as by its close box, so ShowModal returns.</summary>
    public static Action<Dialog> ModalHandler { get; set; }
    /// <summary>Every form or dialog shown so far, and those still open.</summary>
    public static List<Window> ShownWindows { get; } = new();
    public static List<Window> OpenWindows { get; } = new();
    public static IEnumerable<Form> OpenForms => OpenWindows.OfType<Form>();

    public static HeadlessDrag Drag { get; internal set; }
    public static Control FocusedControl { get; private set; }

    /// <summary>Forgets queued work, started timers, shown menus, messages, windows, drag and focus.</summary>
    public static void Reset()
    {
        Work.Clear();
        Timers.Clear();
        ShownMenu = null; ShownMenuOwner = null; ShownMenuLocation = null; ShownMenus.Clear();
        Messages.Clear(); NextMessageBoxResult = null;
        ModalHandler = null; ShownWindows.Clear(); OpenWindows.Clear();
        Drag = null; FocusedControl = null;
    }

    /// <summary>Closes the shown context menu, raising its Closing and Closed events.</summary>
    public static void CloseMenu()
    {
        if (ShownMenu is not { } menu) return;
        ShownMenu = null;
        Callback<ContextMenu.ICallback>(menu).OnClosing(menu, EventArgs.Empty);
        Callback<ContextMenu.ICallback>(menu).OnClosed(menu, EventArgs.Empty);
    }

    /// <summary>Moves keyboard focus as a platform does: LostFocus on the old control, GotFocus on the new one; a window
    /// loses or gets focus only when focus leaves it or enters it from outside.</summary>
    public static void SetFocus(Control control)
    {
        var old = FocusedControl;
        if (ReferenceEquals(old, control)) return;
        FocusedControl = control;
        Window oldWindow = old as Window ?? old?.ParentWindow, newWindow = control as Window ?? control?.ParentWindow;
        if (old != null && old is not Window) Callback<Control.ICallback>(old).OnLostFocus(old, EventArgs.Empty);
        if (!ReferenceEquals(oldWindow, newWindow))
        {
            if (oldWindow != null) Callback<Control.ICallback>(oldWindow).OnLostFocus(oldWindow, EventArgs.Empty);
            if (newWindow != null) Callback<Control.ICallback>(newWindow).OnGotFocus(newWindow, EventArgs.Empty);
        }
        if (control != null && control is not Window) Callback<Control.ICallback>(control).OnGotFocus(control, EventArgs.Empty);
    }

    internal static void ForgetFocus(Window window)
    {
        if (FocusedControl != null && (ReferenceEquals(FocusedControl, window) || ReferenceEquals(FocusedControl.ParentWindow, window)))
            FocusedControl = null;
    }

    /// <summary>The widget's callback object (how a platform raises the widget's events).</summary>
    public static T Callback<T>(Widget widget) where T : class => (T)((ICallbackSource)widget).Callback;

    /// <summary>Calls the widget callback named <paramref name="method"/> taking (widget, EventArgs), if there is one.</summary>
    internal static void Raise(Widget widget, string method)
    {
        var callback = ((ICallbackSource)widget).Callback;
        if (callback == null) return;
        var target = Callbacks.GetOrAdd((callback.GetType(), method, widget.GetType()), key => key.Item1.GetMethods().FirstOrDefault(m =>
            m.Name == key.Item2 && m.GetParameters() is { Length: 2 } p && p[1].ParameterType == typeof(EventArgs)
            && p[0].ParameterType.IsAssignableFrom(key.Item3)));
        try { target?.Invoke(callback, new object[] { widget, EventArgs.Empty }); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException!).Throw(); }
    }
}
