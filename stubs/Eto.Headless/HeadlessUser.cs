// Stand-in for the Eto platform that the host program supplies: the user's side of it. Tests play the user with
// these helpers; each raises the events a real platform raises for that gesture, through the widgets' callbacks.
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless;

public static class HeadlessUser
{
    static Control.ICallback Events(Control control) => HeadlessPlatform.Callback<Control.ICallback>(control);
    static TreeGridBehavior Tree(TreeGridView tree) => Behavior.Of<TreeGridBehavior>(tree);

    // ---- tree rows and cells ----

    /// <summary>The rows as shown: DataStore's items, each expanded item followed by its children.</summary>
    public static IReadOnlyList<ITreeGridItem> VisibleRows(this TreeGridView tree) => Tree(tree).Rows;
    public static int RowOf(this TreeGridView tree, ITreeGridItem item) => Tree(tree).Rows.IndexOf(item);
    /// <summary>The visible columns in display order.</summary>
    public static IReadOnlyList<GridColumn> DisplayedColumns(this TreeGridView tree) => Tree(tree).DisplayColumns.ToList();
    public static RectangleF CellBounds(this TreeGridView tree, int row, GridColumn column) => Tree(tree).CellBounds(row, column);
    public static PointF CellPoint(this TreeGridView tree, int row, GridColumn column) => CellBounds(tree, row, column).Center;
    /// <summary>The row the tree was last scrolled to (ScrollToRow), if any.</summary>
    public static int? ScrolledToRow(this TreeGridView tree) => Tree(tree).Handler.Values.TryGetValue("ScrolledToRow", out var row) ? (int)row : null;
    /// <summary>The cell being edited (BeginEdit), if any.</summary>
    public static (int Row, int Column, object Item)? EditingCell(this TreeGridView tree) => Tree(tree).Editing;

    public static void ClickCell(this TreeGridView tree, int row, GridColumn column, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None) =>
        tree.ClickAt(tree.CellPoint(row, column), buttons, modifiers);
    public static void DoubleClickCell(this TreeGridView tree, int row, GridColumn column, Keys modifiers = Keys.None) =>
        tree.DoubleClickAt(tree.CellPoint(row, column), modifiers);

    /// <summary>Drags a column's header to another display position (the grid raises ColumnOrderChanged).</summary>
    public static void DragHeader(this TreeGridView tree, GridColumn column, int displayIndex) => Tree(tree).Move(column, displayIndex);

    /// <summary>Clicks an item's expander.</summary>
    public static bool Expand(this TreeGridView tree, ITreeGridItem item) => Tree(tree).SetExpanded(item, true);
    public static bool Collapse(this TreeGridView tree, ITreeGridItem item) => Tree(tree).SetExpanded(item, false);

    /// <summary>Types <paramref name="value"/> into the open cell editor (through the column cell's binding) and commits.</summary>
    public static void CommitEdit(this TreeGridView tree, object value)
    {
        var (_, column, item) = Tree(tree).Editing ?? throw new InvalidOperationException("no cell is being edited");
        var cell = tree.Columns[column].DataCell;
        var binding = (cell.GetType().GetProperty("TextBinding") ?? cell.GetType().GetProperty("Binding"))?.GetValue(cell);
        var setter = binding?.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IIndirectBinding<>))?.GetMethod("SetValue");
        try { setter?.Invoke(binding, new[] { item, value }); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
        tree.CommitEdit();
    }

    /// <summary>Asks the grid how it would format a cell (CellFormatting), starting from the default font and colours.</summary>
    public static GridCellFormatEventArgs FormatCell(this TreeGridView tree, int row, GridColumn column)
    {
        var args = new CellFormat(column, tree.VisibleRows()[row], row) { Font = SystemFonts.Default(), ForegroundColor = SystemColors.ControlText };
        HeadlessPlatform.Callback<Grid.ICallback>(tree).OnCellFormatting(tree, args);
        return args;
    }

    sealed class CellFormat(GridColumn column, object item, int row) : GridCellFormatEventArgs(column, item, row)
    {
        public override Font Font { get; set; }
        public override Color BackgroundColor { get; set; }
        public override Color ForegroundColor { get; set; }
    }

    // ---- mouse and keyboard on any control ----

    /// <summary>Presses a mouse button: MouseDown; on a tree, when not handled, CellClick on a data cell and then the
    /// selection change a press makes. Returns whether a handler marked the press handled.</summary>
    public static bool Press(this Control control, PointF location, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
    {
        var args = new MouseEventArgs(buttons, modifiers, location);
        Events(control).OnMouseDown(control, args);
        if (args.Handled || control is not TreeGridView tree) return args.Handled;
        var cell = tree.GetCellAt(location);
        var row = cell.Item is ITreeGridItem item ? tree.RowOf(item) : -1;
        if (cell.Type == GridCellType.Data)
        {
            var cellArgs = new GridCellMouseEventArgs(cell.Column, row, cell.ColumnIndex, cell.Item, buttons, modifiers, location);
            HeadlessPlatform.Callback<Grid.ICallback>(tree).OnCellClick(tree, cellArgs);
            if (cellArgs.Handled) return true;
        }
        if (cell.Type != GridCellType.ColumnHeader && buttons is MouseButtons.Primary or MouseButtons.Alternate) Tree(tree).Press(row, buttons, modifiers);
        return false;
    }

    /// <summary>Releases a mouse button: MouseUp; on a tree, a press on a row of a multiple selection selects it alone now.</summary>
    public static bool Release(this Control control, PointF location, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
    {
        var args = new MouseEventArgs(buttons, modifiers, location);
        Events(control).OnMouseUp(control, args);
        if (control is TreeGridView tree) Tree(tree).Release(args.Handled ? null : tree.GetCellAt(location).Item);
        return args.Handled;
    }

    public static bool Move(this Control control, PointF location, MouseButtons buttons = MouseButtons.None, Keys modifiers = Keys.None)
    {
        var args = new MouseEventArgs(buttons, modifiers, location);
        Events(control).OnMouseMove(control, args);
        return args.Handled;
    }

    public static void Leave(this Control control) => Events(control).OnMouseLeave(control, new MouseEventArgs(MouseButtons.None, Keys.None, PointF.Empty));

    /// <summary>Focuses the control, then presses and releases at <paramref name="location"/>.</summary>
    public static void ClickAt(this Control control, PointF location, MouseButtons buttons = MouseButtons.Primary, Keys modifiers = Keys.None)
    {
        if (control is not (Label or Layout)) HeadlessPlatform.SetFocus(control);
        control.Press(location, buttons, modifiers);
        control.Release(location, buttons, modifiers);
    }

    /// <summary>Two clicks; after the second press MouseDoubleClick, and on a tree CellDoubleClick and, when not
    /// handled, the platform's cell editor on an editable column, else Activated.</summary>
    public static void DoubleClickAt(this Control control, PointF location, Keys modifiers = Keys.None)
    {
        control.ClickAt(location, MouseButtons.Primary, modifiers);
        control.Press(location, MouseButtons.Primary, modifiers);
        var args = new MouseEventArgs(MouseButtons.Primary, modifiers, location);
        Events(control).OnMouseDoubleClick(control, args);
        if (!args.Handled && control is TreeGridView tree && tree.GetCellAt(location) is { Type: GridCellType.Data } cell)
        {
            var cellArgs = new GridCellMouseEventArgs(cell.Column, tree.RowOf((ITreeGridItem)cell.Item), cell.ColumnIndex, cell.Item, MouseButtons.Primary, modifiers, location);
            HeadlessPlatform.Callback<Grid.ICallback>(tree).OnCellDoubleClick(tree, cellArgs);
            if (!cellArgs.Handled && cell.Column.Editable)
                Tree(tree).BeginEdit(cellArgs.Row, cell.ColumnIndex);
            else if (!cellArgs.Handled)
                HeadlessPlatform.Callback<TreeGridView.ICallback>(tree).OnActivated(tree, new TreeGridViewItemEventArgs((ITreeGridItem)cell.Item));
        }
        control.Release(location, MouseButtons.Primary, modifiers);
    }

    /// <summary>Clicks a button (Click), check box or toggle button (toggles Checked, raising CheckedChanged), focusing it.</summary>
    public static void UserClick(this Control control)
    {
        if (!control.Enabled) throw new InvalidOperationException($"{control.GetType().Name} is disabled");
        HeadlessPlatform.SetFocus(control);
        switch (control)
        {
            case CheckBox box: box.Checked = !(box.Checked ?? false); break;
            case ToggleButton toggle: toggle.Checked = !toggle.Checked; HeadlessPlatform.Callback<Button.ICallback>(toggle).OnClick(toggle, EventArgs.Empty); break;
            case RadioButton radio: radio.Checked = true; break;
            case Button button: HeadlessPlatform.Callback<Button.ICallback>(button).OnClick(button, EventArgs.Empty); break;
            default: control.ClickAt(new PointF(1, 1)); break;
        }
    }

    /// <summary>KeyDown with <paramref name="keyData"/> (key | modifiers). When not handled: on a tree an arrow, Home
    /// or End moves the selection or expands/collapses; in a dialog Enter clicks its DefaultButton and Escape its
    /// AbortButton. Returns whether a handler marked it handled.</summary>
    public static bool SendKeyDown(this Control control, Keys keyData, char? keyChar = null)
    {
        var args = new KeyEventArgs(keyData, KeyEventType.KeyDown, keyChar);
        Events(control).OnKeyDown(control, args);
        if (args.Handled) return true;
        if (control is TreeGridView tree && (keyData & Keys.ModifierMask) == Keys.None) Tree(tree).Navigate(keyData);
        var button = (control as Dialog ?? control.ParentWindow as Dialog) is { } dialog
            ? keyData == Keys.Enter ? dialog.DefaultButton : keyData == Keys.Escape ? dialog.AbortButton : null : null;
        if (button is { Enabled: true }) HeadlessPlatform.Callback<Button.ICallback>(button).OnClick(button, EventArgs.Empty);
        return false;
    }

    public static bool SendKeyUp(this Control control, Keys keyData, char? keyChar = null)
    {
        var args = new KeyEventArgs(keyData, KeyEventType.KeyUp, keyChar);
        Events(control).OnKeyUp(control, args);
        return args.Handled;
    }

    /// <summary>KeyDown then KeyUp.</summary>
    public static bool PressKey(this Control control, Keys keyData, char? keyChar = null)
    {
        var handled = control.SendKeyDown(keyData, keyChar);
        control.SendKeyUp(keyData, keyChar);
        return handled;
    }

    // ---- menus and windows ----

    /// <summary>Every item of the menu, submenus included, depth first.</summary>
    public static IEnumerable<MenuItem> MenuItems(IEnumerable<MenuItem> items) =>
        items.SelectMany(item => new[] { item }.Concat(item is ISubmenu submenu ? MenuItems(submenu.Items) : Enumerable.Empty<MenuItem>()));

    /// <summary>The item of the shown context menu (or of <paramref name="menu"/>) whose text, without '&amp;', is <paramref name="text"/>.</summary>
    public static MenuItem FindMenuItem(string text, Menu menu = null) =>
        MenuItems(((ISubmenu)(menu ?? HeadlessPlatform.ShownMenu ?? throw new InvalidOperationException("no context menu is shown"))).Items)
            .FirstOrDefault(item => item.Text?.Replace("&", "") == text.Replace("&", ""));

    /// <summary>Clicks an item of the shown context menu by its text.</summary>
    public static void ClickMenuItem(string text) =>
        ClickMenuItem(FindMenuItem(text) ?? throw new InvalidOperationException($"no menu item '{text}' in the shown menu"));

    /// <summary>Closes the shown menu, toggles a check item (raising CheckedChanged), then raises the item's Click.</summary>
    public static void ClickMenuItem(this MenuItem item)
    {
        if (!item.Enabled || !item.Visible) throw new InvalidOperationException($"menu item '{item.Text}' is disabled or hidden");
        HeadlessPlatform.CloseMenu();
        if (item is CheckMenuItem check) check.Checked = !check.Checked;
        if (item is RadioMenuItem radio) radio.Checked = true;
        HeadlessPlatform.Callback<MenuItem.ICallback>(item).OnClick(item, EventArgs.Empty);
    }

    /// <summary>The control itself and every control inside it that is a <typeparamref name="T"/> and matches.</summary>
    public static IEnumerable<T> FindAll<T>(this Control root, Func<T, bool> match = null) where T : Control =>
        new[] { root }.Concat((root as Container)?.Children ?? Enumerable.Empty<Control>()).OfType<T>().Where(c => match?.Invoke(c) ?? true);
    public static T Find<T>(this Control root, Func<T, bool> match = null) where T : Control => root.FindAll(match).FirstOrDefault();

    // ---- drag and drop ----

    /// <summary>Starts a drag from outside the program (a drag from a control starts with its DoDragDrop).</summary>
    public static void BeginDrag(DataObject data, DragEffects allowedEffects, Control source = null) =>
        HeadlessPlatform.Drag = new HeadlessDrag { Source = source, Data = data, AllowedEffects = allowedEffects };

    /// <summary>Moves the drag over <paramref name="target"/>: DragLeave on the previous target and DragEnter on a new one,
    /// then DragOver. Returns the effect the target accepted (None where AllowDrop is off).</summary>
    public static DragEffects DragTo(this Control target, PointF location, Keys modifiers = Keys.None)
    {
        var drag = HeadlessPlatform.Drag ?? throw new InvalidOperationException("no drag in progress");
        if (!ReferenceEquals(drag.Target, target))
        {
            if (drag.Target != null) Events(drag.Target).OnDragLeave(drag.Target, DragArgs(drag, location, modifiers));
            drag.Target = target;
            if (target.AllowDrop) Events(target).OnDragEnter(target, DragArgs(drag, location, modifiers));
        }
        (drag.Location, drag.Modifiers) = (location, modifiers);
        if (!target.AllowDrop) return drag.Effects = DragEffects.None;
        var args = DragArgs(drag, location, modifiers);
        Events(target).OnDragOver(target, args);
        return drag.Effects = args.Effects & drag.AllowedEffects;
    }

    internal static bool RepeatDragOver()
    {
        if (HeadlessPlatform.Drag is not { Target: { AllowDrop: true } target, Dropping: false } drag) return false;
        target.DragTo(drag.Location, drag.Modifiers);
        return true;
    }

    /// <summary>Drops on <paramref name="target"/>: DragOver there, then DragDrop if it accepted an effect (DragLeave if
    /// not), then DragEnd on the source. Returns the effect of the drop.</summary>
    public static DragEffects Drop(this Control target, PointF location, Keys modifiers = Keys.None)
    {
        var drag = HeadlessPlatform.Drag;
        var effects = target.DragTo(location, modifiers);
        var args = DragArgs(drag, location, modifiers);
        args.Effects = effects;
        drag.Dropping = true;
        if (effects != DragEffects.None) Events(target).OnDragDrop(target, args);
        else if (target.AllowDrop) Events(target).OnDragLeave(target, args);
        return EndDrag(args.Effects);
    }

    /// <summary>Ends the drag without a drop: DragLeave on the target, DragEnd (effect None) on the source.</summary>
    public static void CancelDrag()
    {
        if (HeadlessPlatform.Drag is { Target: { } target } drag && target.AllowDrop)
            Events(target).OnDragLeave(target, DragArgs(drag, PointF.Empty, Keys.None));
        EndDrag(DragEffects.None);
    }

    static DragEffects EndDrag(DragEffects effects)
    {
        var drag = HeadlessPlatform.Drag;
        HeadlessPlatform.Drag = null;
        if (drag?.Source != null)
        {
            var args = DragArgs(drag, PointF.Empty, Keys.None);
            args.Effects = effects;
            Events(drag.Source).OnDragEnd(drag.Source, args);
        }
        return effects;
    }

    static DragEventArgs DragArgs(HeadlessDrag drag, PointF location, Keys modifiers) =>
        new(drag.Source, drag.Data, drag.AllowedEffects, location, modifiers, MouseButtons.Primary, null);
}
