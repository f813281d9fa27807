/*
 * Custom Eto tree-grid cell that draws the name column and manages one in-place rename at a time.
 * Eto creates and reuses the cell views; this cell tracks them weakly and stamps each one with a
 * rising sequence number whenever it is created or configured, so the most recently bound view for
 * an item can be picked. The active item and its text live here rather than in a view, so when Eto
 * rebuilds or recycles a view, RestoreActiveEdit reopens the edit on the newest view. The commit
 * and cancel paths clear the active item before raising EditEnded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace ObjectManager.Outliner;

internal sealed class OutlinerNameEditEventArgs : EventArgs
{
  public OutlinerNameEditEventArgs(TreeGridItem item, string? text)
  {
    Item = item;
    Text = text;
  }

  public TreeGridItem Item { get; }
  public string? Text { get; }
}

internal sealed class OutlinerNameCell : CustomCell
{
  /// <summary>
  /// Weak references let views that Eto has dropped be collected; GetLiveViews prunes the dead
  /// entries.
  /// </summary>
  private readonly List<WeakReference<OutlinerNameCellView>> _views = new();
  private readonly Font _regularFont = SystemFonts.Default(null, FontDecoration.None);
  private readonly Font _linkFont = SystemFonts.Default(null, FontDecoration.Underline);
  /// <summary>
  /// Goes up on every create and configure, so a higher value means a view was bound more recently.
  /// </summary>
  private long _configurationSequence;
  private TreeGridItem? _activeEditItem;
  private string? _activeEditText;
  /// <summary>
  /// Set by an edit command key and cleared by the next posted UI callback.
  /// </summary>
  private bool _handlingEditCommandKey;

  public event EventHandler<OutlinerNameEditEventArgs>? EditCommitted;
  public event EventHandler? EditEnded;

  public bool HasActiveEdit => _activeEditItem is not null;
  public bool IsHandlingEditCommandKey => _handlingEditCommandKey;
  // A legacy competing composition can leave its own indicator, but never
  // this edit's command marker. Returning false in that state lets the tree
  // accept Escape once instead of letting both reverse-editing paths claim it.
  public bool IsHandlingCompositionCommandKey => GetLiveViews().Any(candidate =>
    candidate.IsEditing
    && candidate.IsHandlingCompositionCommandKey
    && ReferenceEquals(candidate.Item, _activeEditItem));

  protected override string OnGetIdentifier(CellEventArgs args) => "outliner-name";

  protected override Control OnCreateCell(CellEventArgs args)
  {
    // Keep a compact weak registry instead of a dictionary keyed by the
    // transient Eto CellEventArgs/item graph. Stale instances are pruned
    // whenever the live views are enumerated.
    var view = new OutlinerNameCellView(args, _regularFont, _linkFont);
    view.EditCommitted += OnViewEditCommitted;
    view.EditCanceled += OnViewEditCanceled;
    view.EditDisplaced += OnViewEditDisplaced;
    view.EditCommandKeyPressed += OnViewEditCommandKeyPressed;
    view.Refreshed += OnViewRefreshed;
    _views.Add(new WeakReference<OutlinerNameCellView>(view));
    view.MarkConfigured(++_configurationSequence);
    return view;
  }

  protected override void OnConfigureCell(CellEventArgs args, Control control)
  {
    if (control is OutlinerNameCellView view)
    {
      view.RefreshFromCell();
      // Stamps the view again so a reconfigured view outranks older views bound to the same item.
      view.MarkConfigured(++_configurationSequence);
    }
  }

  /// <summary>
  /// Opens the sole existing owner-drawn view for this tree item.
  /// Eto's delayed Edit command therefore cannot spawn a competing
  /// inherited-renderer overlay beside the owner-drawn label.
  /// </summary>
  public bool TryBeginEdit(TreeGridItem item, string? text)
  {
    // Asking again for the item already being edited does not commit it; the edit only reopens if
    // its view was lost.
    if (ReferenceEquals(_activeEditItem, item))
    {
      RestoreActiveEdit();
      return true;
    }

    // An open edit on another item is committed before the new one starts.
    CommitActiveEdit();
    var view = GetLiveViews()
      .Where(candidate => ReferenceEquals(candidate.Item, item))
      .OrderByDescending(candidate => candidate.ConfigurationSequence)
      .FirstOrDefault();
    if (view is null)
    {
      return false;
    }

    _activeEditItem = item;
    _activeEditText = text ?? string.Empty;
    if (!view.BeginEdit(_activeEditText))
    {
      // If the view refuses to edit, the state is rolled back and EditEnded is raised so listeners
      // do not wait for an edit that never started.
      _activeEditItem = null;
      _activeEditText = null;
      EditEnded?.Invoke(this, EventArgs.Empty);
      return false;
    }

    return true;
  }

  public void CancelActiveEdit()
  {
    if (_activeEditItem is null)
    {
      return;
    }

    var view = FindActiveView();
    if (view is not null)
    {
      // When a live editing view exists, nothing is cleared here; OnViewEditCanceled clears the
      // state when a matching EditCanceled arrives.
      view.CancelEdit();
      return;
    }

    // With no editing view, for example because its row is gone, the pending edit is dropped
    // directly.
    _activeEditItem = null;
    _activeEditText = null;
    EditEnded?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// Refreshes only currently visible tree row views.
  /// </summary>
  public int RefreshItems(IEnumerable<TreeGridItem>? items)
  {
    // Duplicate items collapse in the set; a null or empty input returns 0 without touching any
    // view.
    var targets = new HashSet<TreeGridItem>(items ?? Enumerable.Empty<TreeGridItem>());
    if (targets.Count == 0)
    {
      return 0;
    }

    var refreshed = 0;
    foreach (var view in GetLiveViews())
    {
      if (!targets.Contains(view.Item))
      {
        continue;
      }

      view.RefreshFromCell();
      refreshed++;
    }

    return refreshed;
  }

  public void CommitActiveEdit()
  {
    if (_activeEditItem is null)
    {
      return;
    }

    var view = FindActiveView();
    if (view is not null)
    {
      view.CommitEdit();
      return;
    }

    // With no editing view, the stored text is committed directly. The state is cleared before the
    // events fire, so handlers see no active edit.
    var item = _activeEditItem;
    var text = _activeEditText;
    _activeEditItem = null;
    _activeEditText = null;
    EditCommitted?.Invoke(this, new OutlinerNameEditEventArgs(item, text));
    EditEnded?.Invoke(this, EventArgs.Empty);
  }

  private OutlinerNameCellView? FindActiveView()
  {
    return GetLiveViews().FirstOrDefault(candidate =>
      candidate.IsEditing && ReferenceEquals(candidate.Item, _activeEditItem));
  }

  private IList<OutlinerNameCellView> GetLiveViews()
  {
    var result = new List<OutlinerNameCellView>(_views.Count);
    // Iterates backward so RemoveAt does not shift entries not yet visited; the result lists views
    // newest-registered first.
    for (var index = _views.Count - 1; index >= 0; index--)
    {
      if (_views[index].TryGetTarget(out var view) && view is not null)
      {
        result.Add(view);
      }
      else
      {
        _views.RemoveAt(index);
      }
    }

    return result;
  }

  private void OnViewEditCommitted(object? sender, OutlinerNameEditEventArgs e)
  {
    // Commits for other items still pass through to EditCommitted and EditEnded; only the matching
    // item clears the active state.
    if (ReferenceEquals(_activeEditItem, e.Item))
    {
      _activeEditItem = null;
      _activeEditText = null;
    }

    EditCommitted?.Invoke(this, e);
    EditEnded?.Invoke(this, EventArgs.Empty);
  }

  private void OnViewEditCanceled(object? sender, OutlinerNameEditEventArgs e)
  {
    // Cancels reported for items other than the active one are ignored.
    if (!ReferenceEquals(_activeEditItem, e.Item))
    {
      return;
    }

    _activeEditItem = null;
    _activeEditText = null;
    EditEnded?.Invoke(this, EventArgs.Empty);
  }

  private void OnViewEditDisplaced(object? sender, OutlinerNameEditEventArgs e)
  {
    if (!ReferenceEquals(_activeEditItem, e.Item))
    {
      return;
    }

    // Keeps the text typed so far, so the reopened edit shows it instead of the original name.
    _activeEditText = e.Text ?? string.Empty;
    // Do not rebuild while Eto's reentrant EndEdit/Control dispatch is still
    // unwinding. This posted restore happens after that transaction returns.
    Application.Instance.AsyncInvoke(RestoreActiveEdit);
  }

  private void OnViewRefreshed(object? sender, EventArgs e)
  {
    RestoreActiveEdit();
  }

  private void OnViewEditCommandKeyPressed(object? sender, EventArgs e)
  {
    _handlingEditCommandKey = true;
    Application.Instance.AsyncInvoke(() => _handlingEditCommandKey = false);
  }

  private void RestoreActiveEdit()
  {
    // Does nothing when there is no edit or a view is still editing it.
    if (_activeEditItem is null || FindActiveView() is not null)
    {
      return;
    }

    var view = GetLiveViews()
      .Where(candidate => ReferenceEquals(candidate.Item, _activeEditItem))
      .OrderByDescending(candidate => candidate.ConfigurationSequence)
      .FirstOrDefault();
    // If no view is bound to the item, the edit stays pending until a view raises Refreshed and
    // this runs again.
    view?.BeginEdit(_activeEditText ?? string.Empty);
  }
}
