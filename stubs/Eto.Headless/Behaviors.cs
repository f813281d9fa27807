// Stand-in for the Eto platform that the host program supplies: what the real platform does for controls,
// windows, menus, message boxes, the application, timers, drag data and screens, done without a UI toolkit.
using CancelEventArgs = System.ComponentModel.CancelEventArgs;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless;

public class ControlBehavior : Behavior
{
    Size Size => Get<Size>("Size");
    public int Width { get => Size.Width; set => Set("Size", new Size(value, Size.Height)); }
    public int Height { get => Size.Height; set => Set("Size", new Size(Size.Width, value)); }
    public IEnumerable<Control> VisualControls => (Widget as Container)?.Controls ?? Enumerable.Empty<Control>();
    public void Focus() => HeadlessPlatform.SetFocus((Control)Widget);
    public bool HasFocus => ReferenceEquals(HeadlessPlatform.FocusedControl, Widget)
        || Widget is Window window && ReferenceEquals(HeadlessPlatform.FocusedControl?.ParentWindow, window);
    public bool CaptureMouse() { Set("IsMouseCaptured", true); return true; }
    public void ReleaseMouseCapture() => Set("IsMouseCaptured", false);
    public PointF PointToScreen(PointF point) => point;
    public PointF PointFromScreen(PointF point) => point;

    public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) =>
        HeadlessPlatform.Drag = new HeadlessDrag { Source = (Control)Widget, Data = data, AllowedEffects = allowedEffects };

    /// <summary>A set size, or one estimated from the content: children stacked (side by side for a horizontal
    /// StackLayout), text measured with the control's font, else 80 x 24; plus the panel's padding.</summary>
    public SizeF GetPreferredSize(SizeF availableSize)
    {
        if (Size is { Width: > 0, Height: > 0 }) return Size;
        var children = (Widget as Container)?.Controls.Where(c => c is { Visible: true }).Select(c => c.GetPreferredSize(availableSize)).ToList();
        var gap = (Widget as StackLayout)?.Spacing ?? 0;
        SizeF size = children is { Count: > 0 }
            ? Widget is StackLayout { Orientation: Orientation.Horizontal }
                ? new SizeF(children.Sum(c => c.Width) + gap * (children.Count - 1), children.Max(c => c.Height))
                : new SizeF(children.Max(c => c.Width), children.Sum(c => c.Height) + gap * (children.Count - 1))
            : Widget is TextControl text ? FontBehavior.Measure(text.Font, text.Text) + (Widget is Label ? SizeF.Empty : new SizeF(20, 8))
            : Widget is Container ? SizeF.Empty : new SizeF(80, 24);
        var padding = (Widget as Panel)?.Padding ?? Padding.Empty;
        return size + new SizeF(padding.Horizontal, padding.Vertical);
    }
}

public class WindowBehavior : ControlBehavior
{
    Window Window => (Window)Widget;
    public Screen Screen => Screen.PrimaryScreen;
    public Rectangle Bounds
    {
        get => new(Get<Point>("Location"), Get<Size>("Size"));
        set { Set("Location", value.Location); Set("Size", value.Size); }
    }

    /// <summary>Form.Show: the window is recorded as shown and open, and its Shown event is raised (once while open).</summary>
    public void Show()
    {
        if (HeadlessPlatform.OpenWindows.Contains(Window)) return;
        HeadlessPlatform.ShownWindows.Add(Window);
        HeadlessPlatform.OpenWindows.Add(Window);
        Set("Visible", true);
        HeadlessPlatform.Callback<Control.ICallback>(Window).OnShown(Window, EventArgs.Empty);
    }

    /// <summary>Dialog.ShowModal: shows the dialog, lets <see cref="HeadlessPlatform.ModalHandler"/> play the user,
    /// then closes the dialog if the user left it open.</summary>
    public void ShowModal()
    {
        Show();
        HeadlessPlatform.ModalHandler?.Invoke((Dialog)Window);
        Close();
    }

    public Task ShowModalAsync() { ShowModal(); return Task.CompletedTask; }

    /// <summary>Raises Closing (which may cancel) and Closed, and forgets the window as open.</summary>
    public void Close()
    {
        if (!HeadlessPlatform.OpenWindows.Contains(Window)) return;
        var closing = new CancelEventArgs();
        HeadlessPlatform.Callback<Window.ICallback>(Window).OnClosing(Window, closing);
        if (closing.Cancel) return;
        HeadlessPlatform.OpenWindows.Remove(Window);
        HeadlessPlatform.ForgetFocus(Window);
        Set("Visible", false);
        HeadlessPlatform.Callback<Window.ICallback>(Window).OnClosed(Window, EventArgs.Empty);
    }
}

/// <summary>A column's width is what was set, else its minimum width or 80; its display index is its place in the
/// owning grid's display order, and setting it moves the column there.</summary>
public class ColumnBehavior : Behavior
{
    internal TreeGridBehavior Grid;
    public int Width { get => Get<int>("Width") is > 0 and var width ? width : Math.Max(Get<int>("MinWidth"), 80); set => Set("Width", value); }
    public int DisplayIndex
    {
        get => Grid?.Order.IndexOf((GridColumn)Widget) ?? Get<int>("DisplayIndex");
        set { if (Grid != null) Grid.Move((GridColumn)Widget, value); else Set("DisplayIndex", value); }
    }
}

public class NumericStepperBehavior : ControlBehavior
{
    public double Value
    {
        get => Get<double>("Value");
        set => Set("Value", Math.Max(Get<double>("MinValue"), Math.Min(Get<double>("MaxValue"), value)));
    }
}

public class ContextMenuBehavior : Behavior
{
    /// <summary>Records the menu as shown (closing any other) and raises its Opening event and its items' Validate.</summary>
    public void Show(Control relativeTo, PointF? location)
    {
        var menu = (ContextMenu)Widget;
        HeadlessPlatform.CloseMenu();
        HeadlessPlatform.Callback<ContextMenu.ICallback>(menu).OnOpening(menu, EventArgs.Empty);
        foreach (var item in HeadlessUser.MenuItems(menu.Items))
            HeadlessPlatform.Callback<MenuItem.ICallback>(item).OnValidate(item, EventArgs.Empty);
        HeadlessPlatform.ShownMenus.Add(menu);
        (HeadlessPlatform.ShownMenu, HeadlessPlatform.ShownMenuOwner, HeadlessPlatform.ShownMenuLocation) = (menu, relativeTo, location);
    }
}

public class MessageBoxBehavior : Behavior
{
    public DialogResult ShowDialog(Control parent)
    {
        var buttons = Get<MessageBoxButtons>("Buttons");
        var result = HeadlessPlatform.NextMessageBoxResult ?? Get<MessageBoxDefaultButton>("DefaultButton") switch
        {
            MessageBoxDefaultButton.Cancel => DialogResult.Cancel,
            MessageBoxDefaultButton.No => DialogResult.No,
            _ => buttons is MessageBoxButtons.YesNo or MessageBoxButtons.YesNoCancel ? DialogResult.Yes : DialogResult.Ok,
        };
        HeadlessPlatform.NextMessageBoxResult = null;
        HeadlessPlatform.Messages.Add(new HeadlessMessage(Get<string>("Text"), Get<string>("Caption"), Get<MessageBoxType>("Type"), buttons, result));
        return result;
    }
}

/// <summary>AsyncInvoke queues work for <see cref="HeadlessPlatform.Pump"/>. There is no UI thread of its own, so
/// Invoke runs the action at once on the caller's thread, as a platform does when called on its UI thread.</summary>
public class ApplicationBehavior : Behavior
{
    public void AsyncInvoke(Action action) => HeadlessPlatform.Work.Enqueue(action);
    public void Invoke(Action action) => action();
    public void RunIteration() => HeadlessPlatform.Pump(1);
    public void Run()
    {
        HeadlessPlatform.Callback<Application.ICallback>(Widget).OnInitialized((Application)Widget, EventArgs.Empty);
        HeadlessPlatform.Pump();
    }
    public Keys CommonModifier => Keys.Control;
    public Keys AlternateModifier => Keys.Alt;
}

public class TimerBehavior : Behavior
{
    public void Start() { if (!HeadlessPlatform.Timers.Contains((UITimer)Widget)) HeadlessPlatform.Timers.Add((UITimer)Widget); }
    public void Stop() => HeadlessPlatform.Timers.Remove((UITimer)Widget);
}

public class DataObjectBehavior : Behavior
{
    internal Dictionary<string, object> data = new();
    public void SetString(string value, string type) => data[type] = value;
    public string GetString(string type) => data.GetValueOrDefault(type) as string ?? (data.GetValueOrDefault(type) is byte[] b ? Encoding.UTF8.GetString(b) : null);
    public void SetData(byte[] value, string type) => data[type] = value;
    public byte[] GetData(string type) => data.GetValueOrDefault(type) as byte[] ?? (GetString(type) is { } s ? Encoding.UTF8.GetBytes(s) : null);
    public void SetObject(object value, string type) => data[type] = value;
    public object GetObject(string type) => data.GetValueOrDefault(type);
    public object GetObject(string type, Type objectType) => data.GetValueOrDefault(type);
    public bool TrySetObject(object value, string type) { data[type] = value; return true; }
    public bool TryGetObject(string type, Type objectType, out object value) => data.TryGetValue(type, out value);
    public bool Contains(string type) => data.ContainsKey(type);
    public void Clear() => data.Clear();
    public string[] Types => data.Keys.ToArray();
    public string Text { get => GetString(DataFormats.Text); set => SetString(value, DataFormats.Text); }
    public string Html { get => GetString(DataFormats.Html); set => SetString(value, DataFormats.Html); }
    public Image Image { get => GetObject("image") as Image; set => SetObject(value, "image"); }
    public Uri[] Uris { get => GetObject("uris") as Uri[]; set => SetObject(value, "uris"); }
    public bool ContainsText => Contains(DataFormats.Text);
    public bool ContainsHtml => Contains(DataFormats.Html);
    public bool ContainsImage => Contains("image");
    public bool ContainsUris => Contains("uris");
}

/// <summary>The clipboard: one store that every Clipboard instance shares.</summary>
public class ClipboardBehavior : DataObjectBehavior
{
    static readonly Dictionary<string, object> Shared = new();
    public ClipboardBehavior() => data = Shared;
}

public class DataFormatsBehavior : Behavior
{
    public string Text => "text/plain";
    public string Html => "text/html";
    public string Color => "application/x-color";
}

/// <summary>One 1920 x 1080 screen at scale 1, with a 40-pixel task bar.</summary>
public class ScreenBehavior : Behavior
{
    public RectangleF Bounds => new(0, 0, 1920, 1080);
    public RectangleF WorkingArea => new(0, 0, 1920, 1040);
    public float Scale => 1;
    public float RealScale => 1;
    public int BitsPerPixel => 32;
    public bool IsPrimary => true;
}

public class ScreensBehavior : Behavior
{
    Screen primary;
    public Screen PrimaryScreen => primary ??= new Screen();
    public IEnumerable<Screen> Screens => new[] { PrimaryScreen };
}
