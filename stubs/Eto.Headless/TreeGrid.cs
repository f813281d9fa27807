// Stand-in for the Eto platform that the host program supplies: the TreeGridView handler. Rows are the visible
// items of DataStore (an expanded item's children follow it), the selection is a set of items, and cells are
// laid out from RowHeight (a header row first when ShowHeader) and the visible columns' widths in display order.
using System.Collections.Specialized;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless;

public class TreeGridBehavior : ControlBehavior
{
    List<ITreeGridItem> selected = new();
    ITreeGridItem anchor, pending;
    (int Row, int Column, object Item)? editing;
    TreeGridViewDragInfo dragInfo;
    PointF dragInfoAt;
    internal readonly List<GridColumn> Order = new();

    TreeGridView Tree => (TreeGridView)Widget;
    TreeGridView.ICallback Events => HeadlessPlatform.Callback<TreeGridView.ICallback>(Tree);
    bool Multiple => Get<bool>("AllowMultipleSelection");
    int RowHeight => Get<int>("RowHeight");
    internal int HeaderHeight => Get<bool>("ShowHeader") ? RowHeight : 0;

    internal override void Attached() => Tree.Columns.CollectionChanged += OnColumnsChanged;

    void OnColumnsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        Order.RemoveAll(c => !Tree.Columns.Contains(c));
        foreach (var column in Tree.Columns.Where(c => !Order.Contains(c)))
        {
            Order.Insert(Math.Min(Tree.Columns.IndexOf(column), Order.Count), column);
            Of<ColumnBehavior>(column).Grid = this;
        }
    }

    internal void Move(GridColumn column, int index)
    {
        index = Math.Clamp(index, 0, Order.Count - 1);
        if (Order.IndexOf(column) == index) return;
        Order.Remove(column);
        Order.Insert(index, column);
        HeadlessPlatform.Callback<Grid.ICallback>(Tree).OnColumnOrderChanged(Tree, new GridColumnEventArgs(column));
    }

    /// <summary>The visible items, top to bottom.</summary>
    internal List<ITreeGridItem> Rows
    {
        get
        {
            var rows = new List<ITreeGridItem>();
            void Add(IDataStore<ITreeGridItem> store)
            {
                for (var i = 0; i < store?.Count; i++)
                {
                    rows.Add(store[i]);
                    if (store[i].Expanded && store[i] is IDataStore<ITreeGridItem> children) Add(children);
                }
            }
            Add(DataStore);
            return rows;
        }
    }

    internal IEnumerable<GridColumn> DisplayColumns => Order.Where(c => c.Visible);

    public ITreeGridStore<ITreeGridItem> DataStore
    {
        get => Get<ITreeGridStore<ITreeGridItem>>("DataStore");
        set { Handler.Values["DataStore"] = value; Select(Array.Empty<ITreeGridItem>()); }
    }

    // Selection: kept as items; rows are where the visible ones are now.
    public IEnumerable<int> SelectedRows
    {
        get { var set = selected.ToHashSet(); return Rows.Select((item, row) => set.Contains(item) ? row : -1).Where(row => row >= 0).ToList(); }
        set { var rows = Rows; Select(value.Where(r => r >= 0 && r < rows.Count).Select(r => rows[r])); }
    }
    public IEnumerable<object> SelectedItems => Rows.Where(selected.ToHashSet().Contains).ToList();
    public ITreeGridItem SelectedItem
    {
        get => SelectedItems.FirstOrDefault() as ITreeGridItem;
        set
        {
            for (var parent = value?.Parent; parent != null; parent = parent.Parent) parent.Expanded = true;
            Select(value == null ? Array.Empty<ITreeGridItem>() : new[] { value });
        }
    }
    public void SelectRow(int row)
    {
        var rows = Rows;
        if (row >= 0 && row < rows.Count) Select(Multiple ? selected.Append(rows[row]) : new[] { rows[row] });
    }
    public void UnselectRow(int row) { var rows = Rows; if (row >= 0 && row < rows.Count) Select(selected.Where(i => i != rows[row])); }
    public void SelectAll() { if (Multiple) Select(Rows); }
    public void UnselectAll() => Select(Array.Empty<ITreeGridItem>());
    public void ScrollToRow(int row) => Set("ScrolledToRow", row);
    public void ReloadData() => Select(selected.Where(Rows.ToHashSet().Contains));
    public void ReloadItem(ITreeGridItem item, bool reloadChildren) => ReloadData();

    /// <summary>Replaces the selection; when it changed, raises SelectionChanged and SelectedItemChanged.</summary>
    internal void Select(IEnumerable<ITreeGridItem> items)
    {
        var next = items.Distinct().ToList();
        if (!Multiple && next.Count > 1) next = next.Take(1).ToList();
        if (next.Count == selected.Count && next.All(selected.Contains)) return;
        selected = next;
        anchor = next.LastOrDefault();
        HeadlessPlatform.Callback<Grid.ICallback>(Tree).OnSelectionChanged(Tree, EventArgs.Empty);
        Events.OnSelectedItemChanged(Tree, EventArgs.Empty);
    }

    /// <summary>What a press of the primary or secondary button on a row does to the selection: Control toggles,
    /// Shift extends from the anchor, a plain press selects the row alone (on a row of a multiple selection the
    /// primary button waits for the release, so the selection can be dragged); empty space clears.</summary>
    internal void Press(int row, MouseButtons buttons, Keys modifiers)
    {
        var rows = Rows;
        pending = null;
        if (row < 0 || row >= rows.Count) { if (Get<bool>("AllowEmptySelection")) UnselectAll(); return; }
        var item = rows[row];
        if (Multiple && buttons == MouseButtons.Primary && modifiers.HasFlag(Keys.Control))
            Select(selected.Contains(item) ? selected.Where(i => i != item) : selected.Append(item));
        else if (Multiple && buttons == MouseButtons.Primary && modifiers.HasFlag(Keys.Shift) && rows.IndexOf(anchor) is >= 0 and var from)
        {
            var keep = anchor;
            Select(rows.Skip(Math.Min(from, row)).Take(Math.Abs(row - from) + 1));
            anchor = keep;
        }
        else if (selected.Contains(item) && selected.Count > 1) pending = buttons == MouseButtons.Primary ? item : null;
        else Select(new[] { item });
    }

    internal void Release(object item)
    {
        if (pending != null && ReferenceEquals(item, pending)) Select(new[] { pending });
        pending = null;
    }

    /// <summary>Expands or collapses an item as the user does: Expanding/Collapsing (cancelable), then the change,
    /// then Expanded/Collapsed. Hidden rows leave the selection.</summary>
    internal bool SetExpanded(ITreeGridItem item, bool expand)
    {
        if (item.Expanded == expand || expand && !item.Expandable) return false;
        var args = new TreeGridViewItemCancelEventArgs(item);
        if (expand) Events.OnExpanding(Tree, args); else Events.OnCollapsing(Tree, args);
        if (args.Cancel) return false;
        item.Expanded = expand;
        ReloadData();
        if (expand) Events.OnExpanded(Tree, new TreeGridViewItemEventArgs(item)); else Events.OnCollapsed(Tree, new TreeGridViewItemEventArgs(item));
        return true;
    }

    /// <summary>Arrow keys as a tree does: Up/Down/Home/End move the selection, Right expands, Left collapses or
    /// goes to the parent.</summary>
    internal void Navigate(Keys key)
    {
        var rows = Rows;
        var current = rows.Contains(anchor) ? anchor : SelectedItem;
        var at = rows.IndexOf(current);
        var target = key switch
        {
            Keys.Down => at + 1, Keys.Up => at < 0 ? rows.Count - 1 : at - 1, Keys.Home => 0, Keys.End => rows.Count - 1,
            _ => -1,
        };
        if (target >= 0 && target < rows.Count) Select(new[] { rows[target] });
        else if (key == Keys.Right && current != null) SetExpanded(current, true);
        else if (key == Keys.Left && current != null && !SetExpanded(current, false) && rows.Contains(current.Parent))
            Select(new[] { current.Parent });
    }

    internal RectangleF CellBounds(int row, GridColumn column)
    {
        var x = DisplayColumns.TakeWhile(c => c != column).Sum(c => c.Width);
        return new RectangleF(x, HeaderHeight + row * RowHeight, column?.Width ?? 0, RowHeight);
    }

    public TreeGridCell GetCellAt(PointF location)
    {
        var rows = Rows;
        var inHeader = location.Y >= 0 && location.Y < HeaderHeight;
        var row = (int)Math.Floor((location.Y - HeaderHeight) / RowHeight);
        var item = !inHeader && row >= 0 && row < rows.Count ? rows[row] : null;
        GridColumn column = null;
        float x = 0;
        foreach (var c in DisplayColumns)
        {
            if (location.X >= x && location.X < x + c.Width) { column = c; break; }
            x += c.Width;
        }
        var type = inHeader ? GridCellType.ColumnHeader : item != null && column != null ? GridCellType.Data : GridCellType.None;
        return new TreeGridCell(column, column == null ? -1 : Tree.Columns.IndexOf(column), type, item);
    }

    /// <summary>Where a drag at e.Location would drop: the top quarter of a row inserts before it, the bottom quarter
    /// after it, the rest is over it; below the rows it appends at the root. Each DragOver gets a fresh info; DragDrop
    /// gets the one its last DragOver at that location got, with the changes made to it (RestrictToOver...).</summary>
    public TreeGridViewDragInfo GetDragInfo(DragEventArgs e)
    {
        if (dragInfo != null && dragInfoAt == e.Location && HeadlessPlatform.Drag?.Dropping == true) return dragInfo;
        var cell = GetCellAt(e.Location);
        var item = cell.Item as ITreeGridItem;
        var within = (e.Location.Y - HeaderHeight) / RowHeight % 1;
        var position = item == null ? GridDragPosition.After
            : within < 0.25f ? GridDragPosition.Before : within > 0.75f ? GridDragPosition.After : GridDragPosition.Over;
        dragInfoAt = e.Location;
        return dragInfo = new TreeGridViewDragInfo(Tree, item?.Parent, item, null, position);
    }

    // Editing with the platform's own cell editor (no control views here): BeginEdit raises CellEditing,
    // CommitEdit raises CellEdited; HeadlessUser.CommitEdit types a value first.
    public void BeginEdit(int row, int column)
    {
        var rows = Rows;
        if (row < 0 || row >= rows.Count || column < 0 || column >= Tree.Columns.Count) return;
        CommitEdit();
        editing = (row, column, rows[row]);
        HeadlessPlatform.Callback<Grid.ICallback>(Tree).OnCellEditing(Tree, new GridViewCellEventArgs(Tree.Columns[column], row, column, rows[row]));
    }
    public bool IsEditing => editing != null;
    public bool CancelEdit() { editing = null; return true; }
    public bool CommitEdit()
    {
        if (editing is not var (row, column, item)) return true;
        editing = null;
        HeadlessPlatform.Callback<Grid.ICallback>(Tree).OnCellEdited(Tree, new GridViewCellEventArgs(Tree.Columns[column], row, column, item));
        return true;
    }
    internal (int Row, int Column, object Item)? Editing => editing;
}
