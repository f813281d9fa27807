/*
 * Shows a tree row's name cell as a painted label that a TextBox replaces while an edit is open.
 * The grid recycles cells, so RefreshFromCell rebinds the view to whatever item its cell args now
 * hold. If an edit was open for a different item, it closes that edit and reports it through
 * EditDisplaced with the text typed so far. Enter commits and Escape cancels, except while an
 * input-method composition is under way. ConfigurationSequence only holds the number the caller
 * last passed to MarkConfigured.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace ObjectManager.Outliner;

/// <summary>
/// Owner-drawn name cell: the row's icon (value 0) and name (value 1), with an in-place editor
/// that replaces the label while an edit is open.
/// </summary>
internal sealed class OutlinerNameCellView : Panel
{
  private readonly CellEventArgs _args;
  private readonly Font _regularFont;
  private readonly Font _linkFont;
  private readonly Drawable _label = new();
  /// <summary>
  /// Null whenever no edit is open; IsEditing and the guards in CancelEdit and CommitEdit rely on
  /// this.
  /// </summary>
  private TextBox? _editor;
  private bool _handlingCompositionCommandKey;

  public OutlinerNameCellView(CellEventArgs args, Font regularFont, Font linkFont)
  {
    _args = args;
    _regularFont = regularFont;
    _linkFont = linkFont;
    Item = args.Item as TreeGridItem;
    _label.Paint += OnLabelPaint;
    Content = _label;
  }

  public event EventHandler<OutlinerNameEditEventArgs>? EditCommitted;
  public event EventHandler<OutlinerNameEditEventArgs>? EditCanceled;
  public event EventHandler<OutlinerNameEditEventArgs>? EditDisplaced;
  public event EventHandler? EditCommandKeyPressed;
  public event EventHandler? Refreshed;

  public TreeGridItem? Item { get; private set; }
  public long ConfigurationSequence { get; private set; }
  public bool IsEditing => _editor is not null;
  public bool IsHandlingCompositionCommandKey => _handlingCompositionCommandKey;

  public void MarkConfigured(long sequence) => ConfigurationSequence = sequence;

  /// <summary>
  /// Rebinds to the item the recycled cell now shows; an edit open for another item is closed and
  /// handed on with its pending text.
  /// </summary>
  public void RefreshFromCell()
  {
    var item = _args.Item as TreeGridItem;
    if (_editor is not null && !ReferenceEquals(item, Item))
    {
      // The old item and its text are captured before Item changes, so EditDisplaced names the row
      // the edit belonged to. CloseEditor runs first, so handlers already see IsEditing as false.
      var displacedItem = Item;
      var pendingText = _editor.Text;
      CloseEditor();
      Item = item;
      EditDisplaced?.Invoke(this, new OutlinerNameEditEventArgs(displacedItem!, pendingText));
    }

    Item = item;
    _label.Invalidate();
    Refreshed?.Invoke(this, EventArgs.Empty);
  }

  public bool BeginEdit(string text)
  {
    // An unbound recycled cell refuses the edit, and the caller gets false.
    if (Item is null)
      return false;
    // A second BeginEdit reuses the open editor and only resets its text and selection.
    if (_editor is null)
    {
      _editor = new TextBox();
      _editor.KeyDown += OnEditorKeyDown;
      Content = _editor;
    }

    _editor.Text = text;
    _editor.Focus();
    _editor.SelectAll();
    return true;
  }

  public void CancelEdit()
  {
    if (_editor is null)
      return;
    CloseEditor();
    // A cancel carries null text, which lets handlers tell it apart from a commit of an empty
    // name.
    EditCanceled?.Invoke(this, new OutlinerNameEditEventArgs(Item!, null));
  }

  public void CommitEdit()
  {
    if (_editor is null)
      return;
    var text = _editor.Text;
    CloseEditor();
    EditCommitted?.Invoke(this, new OutlinerNameEditEventArgs(Item!, text));
  }

  private void CloseEditor()
  {
    // Unsubscribing before the editor is dropped keeps a discarded TextBox from sending keys to
    // this cell.
    _editor!.KeyDown -= OnEditorKeyDown;
    _editor = null;
    Content = _label;
  }

  private void OnEditorKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.KeyData != Keys.Enter && e.KeyData != Keys.Escape)
      return;
    // The key is marked handled even when a composition consumes it, so the grid never acts on it.
    e.Handled = true;
    // Enter or Escape that finishes an input-method composition belongs to the composition, not
    // to the edit; the flag lasts until queued UI work runs.
    if (OutlinerTextCompositionAdapter.IsComposing(_editor!))
    {
      _handlingCompositionCommandKey = true;
      Application.Instance.AsyncInvoke(() => _handlingCompositionCommandKey = false);
      return;
    }

    // This is raised before the commit or cancel, so listeners run while the edit is still open.
    EditCommandKeyPressed?.Invoke(this, EventArgs.Empty);
    if (e.KeyData == Keys.Enter)
      CommitEdit();
    else
      CancelEdit();
  }

  private void OnLabelPaint(object? sender, PaintEventArgs e)
  {
    if (Item is null)
      return;
    // The icon is 16 x 16, vertically centred and 2 px from the left. The text then starts at x =
    // 22. For a 24 px label, the icon is drawn at y = 4.
    var x = 2f;
    if (Item.GetValue(OutlinerValueIndex.Icon) is Image icon)
    {
      e.Graphics.DrawImage(icon, x, (_label.Height - 16) / 2f, 16, 16);
      x += 20;
    }

    // Group-member and history reference rows always use the link font and colour, whether or not
    // the row is marked unavailable.
    var isLink = (Item.Tag as OutlinerNodeReference)?.IsObjectReference == true;
    var font = isLink ? _linkFont : _regularFont;
    var color = isLink
      ? OutlinerTextColors.Link
      : OutlinerTextColors.GetText(Item.GetValue(OutlinerValueIndex.IsUnavailable) is true);
    var text = Convert.ToString(Item.GetValue(OutlinerValueIndex.Name)) ?? string.Empty;
    var size = e.Graphics.MeasureString(font, text);
    e.Graphics.DrawText(font, color, x, (_label.Height - size.Height) / 2f, text);
  }
}
