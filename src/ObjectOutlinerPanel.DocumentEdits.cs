/*
 * Applies outliner edits to the Rhino document, including renaming layers, objects and groups,
 * toggling favorites and creating or resetting a layer's custom section style. It also builds the
 * search bar and the content filter popup. Every document edit goes through ModifyDocument, which
 * wraps an update delegate in an undo record, redraws the views when the delegate reports success,
 * and can queue a full tree refresh. ModifyStateDocument and ApplyStateDocumentChange set
 * _activeStateChange only while the update runs, then queue a refresh aimed at that change instead
 * of a full one. The filter popup fills several checkbox fields that its Closed handler clears
 * again.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Rhino.Geometry;
using ObjectManager.Outliner;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace ObjectManager
{
  public sealed partial class ObjectOutlinerPanel : Panel, IPanel
  {
    /// <summary>
    /// Unknown ids and reference layers get no menu. The item's label depends on whether the layer
    /// already has a custom section style, and clicking it passes node.Id as both the layer and the
    /// single target to toggle.
    /// </summary>
    private void ShowSectionStyleMenu(RhinoDoc doc, OutlinerNodeReference node, PointF location)
    {
      var layer = doc.Layers.FindId(node.Id);
      if (layer == null || layer.IsReference)
        return;

      var menu = new ContextMenu();
      var createOrReset = new ButtonMenuItem
      {
        Text = layer.GetCustomSectionStyle() == null
          ? OutlinerStrings.CreateCustomSectionStyle
          : OutlinerStrings.ResetToDefaultSectionStyle,
      };
      createOrReset.Click += (sender, e) => ToggleLayerSectionStyleForTargets(doc, node.Id, new[] { node.Id });
      menu.Items.Add(createOrReset);
      menu.Show(_tree, location);
    }

    /// <summary>
    /// A blank or whitespace name is not applied; the cell is put back to the current layer name.
    /// An identical name is a no-op, and the comparison is ordinal, so a change of case alone still
    /// renames. A false result from ModifyLayer reverts the cell and shows an information box.
    /// </summary>
    private void RenameLayer(
      RhinoDoc doc,
      TreeGridItem item,
      OutlinerNodeReference node,
      string newName)
    {
      var layer = doc.Layers.FindId(node.Id);
      if (layer == null)
        return;

      if (string.IsNullOrWhiteSpace(newName))
      {
        item.SetValue(OutlinerValueIndex.Name, layer.Name);
        return;
      }

      if (string.Equals(layer.Name, newName, StringComparison.Ordinal))
        return;

      var renamed = ModifyLayer(doc, node.Id, OutlinerStrings.UndoRenameLayer, target =>
      {
        target.Name = newName;
      });
      if (!renamed)
      {
        item.SetValue(OutlinerValueIndex.Name, layer.Name);
        MessageBox.Show(this, OutlinerStrings.InvalidLayerName, MessageBoxType.Information);
      }
    }

    /// <summary>
    /// The attributes are edited on a duplicate and only reach the object through ModifyAttributes.
    /// A blank name reverts the cell to the resolved or provisional display name. ModifyDocument is
    /// called with false, so no full tree refresh is queued. A failed rename reverts the cell with
    /// no message box, unlike layers and groups.
    /// </summary>
    private void RenameObject(
      RhinoDoc doc,
      TreeGridItem item,
      OutlinerNodeReference node,
      string newName)
    {
      var rhinoObject = doc.Objects.FindId(node.Id);
      if (rhinoObject == null)
        return;

      if (string.IsNullOrWhiteSpace(newName))
      {
        item.SetValue(OutlinerValueIndex.Name, GetObjectDisplayName(rhinoObject));
        return;
      }

      var attributes = rhinoObject.Attributes.Duplicate();
      attributes.Name = newName;
      // The managed-name marker is cleared after the user's name is set, so the duplicate sent to
      // the document carries both changes together.
      ObjectNamingService.ClearManagedName(attributes);

      var renamed = ModifyDocument(
        doc,
        OutlinerStrings.UndoRenameObject,
        () => doc.Objects.ModifyAttributes(node.Id, attributes, true),
        false);

      if (!renamed)
        item.SetValue(OutlinerValueIndex.Name, GetObjectDisplayName(rhinoObject));
    }

    /// <summary>
    /// The group is found by native index, and its Id must also match node.Id, because the index
    /// can point to a deleted or different group after document changes. A stale node then only
    /// triggers a tree refresh. Every exit except a successful rename queues a refresh; a
    /// successful rename passes false to ModifyDocument, which does not queue one either.
    /// </summary>
    private void RenameGroup(
      RhinoDoc doc,
      TreeGridItem item,
      OutlinerNodeReference node,
      string newName)
    {
      var group = doc.Groups.FindIndex(node.NativeIndex);
      var modelGroup = _documentModel?.Groups.FirstOrDefault(candidate => candidate.Id == node.Id);
      if (group == null || group.IsDeleted || group.Id != node.Id)
      {
        QueueTreeRefresh();
        return;
      }

      if (string.IsNullOrWhiteSpace(newName))
      {
        item.SetValue(OutlinerValueIndex.Name, modelGroup?.Name ?? string.Empty);
        QueueTreeRefresh();
        return;
      }

      var currentName = doc.Groups.GroupName(node.NativeIndex);
      if (string.Equals(currentName, newName, StringComparison.Ordinal))
      {
        QueueTreeRefresh();
        return;
      }

      var renamed = ModifyDocument(doc, OutlinerStrings.UndoRenameGroup, () =>
        doc.Groups.ChangeGroupName(node.NativeIndex, newName), false);

      if (renamed)
        return;

      // The reverted text uses the first value available: the model's name, then the document's
      // current name, then an empty string.
      item.SetValue(OutlinerValueIndex.Name, modelGroup?.Name ?? currentName ?? string.Empty);
      MessageBox.Show(this, OutlinerStrings.InvalidGroupName, MessageBoxType.Information);
      QueueTreeRefresh();
    }

    /// <summary>
    /// A name resolved by ObjectNamingService wins. Otherwise the provisional name kept for this
    /// object id is used, and an object with neither shows an empty string.
    /// </summary>
    private string GetObjectDisplayName(RhinoObject rhinoObject)
    {
      if (ObjectNamingService.TryResolveName(rhinoObject, out var resolved))
        return resolved.Name;

      return _provisionalNames.TryGetValue(rhinoObject.Id, out var name)
        ? name
        : string.Empty;
    }

    /// <summary>
    /// Missing or reference layers return false before any undo record is opened. Inside the
    /// record, the caller's delegate mutates the found layer and Layers.Modify commits it under the
    /// same id. The default full tree refresh applies.
    /// </summary>
    private bool ModifyLayer(
      RhinoDoc doc,
      Guid layerId,
      string undoDescription,
      Action<Layer> update)
    {
      var layer = doc.Layers.FindId(layerId);
      if (layer == null || layer.IsReference)
        return false;

      return ModifyDocument(doc, undoDescription, () =>
      {
        update(layer);
        return doc.Layers.Modify(layer, layerId, true);
      });
    }

    /// <summary>
    /// Only three node kinds are handled, and each must report CanEditFavorite in the current
    /// model. The new value is always the inverse of the model's IsFavorite, so the model snapshot
    /// decides the direction, not a fresh read of the document. Any other kind, or a missing model
    /// entry, does nothing.
    /// </summary>
    private void ToggleFavorite(RhinoDoc doc, OutlinerNodeReference node)
    {
      if (doc == null
        || node == null
        || _documentModel == null)
        return;

      if (node.Kind == OutlinerNodeKind.Layer
        && _documentModel.LayersById.TryGetValue(node.Id, out var layerModel)
        && layerModel.CanEditFavorite)
      {
        var targetLayer = doc.Layers.FindId(node.Id);
        if (targetLayer == null || targetLayer.IsReference)
          return;

        // This is read before the lambda runs, so the value is fixed even if the model is rebuilt
        // during the edit.
        var makeFavorite = !layerModel.IsFavorite;

        // The state change names only this layer id, so the refresh that follows a successful edit
        // can target it.
        var change = new OutlinerStateChange().AddFavoriteLayers(new[] { node.Id });
        ModifyStateDocument(doc, OutlinerStrings.UndoChangeFavorite, change, () =>
        {
          // A detached copy carries the layer's settings and user strings plus the new favorite
          // flag, and Layers.Modify applies it to node.Id. The key must match the one written for
          // objects below.
          var detachedLayer = CreateDetachedLayerSettings(targetLayer);
          detachedLayer.SetUserString(
            "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite",
            FavoriteCodec.Write(makeFavorite));
          return doc.Layers.Modify(detachedLayer, node.Id, true);
        });
        return;
      }

      if (node.Kind == OutlinerNodeKind.Object
        && _documentModel.ObjectsById.TryGetValue(node.Id, out var objectModel)
        && objectModel.CanEditFavorite)
      {
        var rhinoObject = doc.Objects.FindId(node.Id);
        if (rhinoObject == null || rhinoObject.IsDeleted || rhinoObject.IsReference)
          return;

        var attributes = rhinoObject.Attributes.Duplicate();
        attributes.SetUserString(
          "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite",
          FavoriteCodec.Write(!objectModel.IsFavorite));

        var change = new OutlinerStateChange().AddFavoriteObjects(new[] { node.Id });
        ModifyStateDocument(doc, OutlinerStrings.UndoChangeFavorite, change, () =>
          doc.Objects.ModifyAttributes(node.Id, attributes, true));
        return;
      }

      if (node.Kind == OutlinerNodeKind.GroupSlice
        && _documentModel.GroupsById.TryGetValue(node.Id, out var groupModel)
        && groupModel.CanEditFavorite
        && _favoriteStore != null)
      {
        // Group favorites are kept by _favoriteStore rather than in user strings, so this branch
        // also requires the store to exist.
        var change = new OutlinerStateChange().AddFavoriteGroups(new[] { node.Id });
        ModifyStateDocument(
          doc,
          OutlinerStrings.UndoChangeFavorite,
          change,
          () => _favoriteStore.SetFavorites(
            doc,
            new[] { node.Id },
            !groupModel.IsFavorite,
            true));
      }
    }

    /// <summary>
    /// The copy gets the attributes, name and parent, then each user string whose key is non-empty.
    /// A null user-string collection returns the copy without user strings.
    /// </summary>
    private static Layer CreateDetachedLayerSettings(Layer source)
    {
      var result = new Layer();
      result.CopyAttributesFrom(source);
      result.Name = source.Name;
      result.ParentLayerId = source.ParentLayerId;

      var userStrings = source.GetUserStrings();
      if (userStrings == null)
        return result;

      foreach (string key in userStrings.AllKeys)
      {
        if (string.IsNullOrEmpty(key))
          continue;

        result.SetUserString(key, userStrings[key]);
      }

      return result;
    }

    /// <summary>
    /// The previous change is saved and restored in finally, so a nested call restores the outer
    /// change and an exception never leaves this one set. ModifyDocument gets false, so a success
    /// queues only the targeted state refresh.
    /// </summary>
    private bool ModifyStateDocument(
      RhinoDoc doc,
      string undoDescription,
      OutlinerStateChange change,
      Func<bool> update)
    {
      var previousStateChange = _activeStateChange;
      _activeStateChange = change;
      bool modified;
      try
      {
        modified = ModifyDocument(doc, undoDescription, update, false);
      }
      finally
      {
        _activeStateChange = previousStateChange;
      }

      if (modified)
        QueueStateRefresh(change);

      return modified;
    }

    /// <summary>
    /// Uses the same save-and-restore of _activeStateChange as ModifyStateDocument, but runs the
    /// update directly, with no undo record and no redraw.
    /// </summary>
    private bool ApplyStateDocumentChange(OutlinerStateChange change, Func<bool> update)
    {
      var previousStateChange = _activeStateChange;
      _activeStateChange = change;
      bool modified;
      try
      {
        modified = update();
      }
      finally
      {
        _activeStateChange = previousStateChange;
      }

      if (modified)
        QueueStateRefresh(change);

      return modified;
    }

    /// <summary>
    /// EndUndoRecord runs in finally, so the record is closed even when the update throws. It is
    /// skipped when BeginUndoRecord returned 0, which means no record was opened. The redraw and
    /// the optional tree refresh happen only when the update returns true.
    /// </summary>
    private bool ModifyDocument(
      RhinoDoc doc,
      string undoDescription,
      Func<bool> update,
      bool queueFullRefresh = true)
    {
      var recordSerial = doc.BeginUndoRecord(undoDescription);
      bool modified;
      try
      {
        modified = update();
      }
      finally
      {
        if (recordSerial != 0)
          doc.EndUndoRecord(recordSerial);
      }

      if (modified)
      {
        doc.Views.Redraw();
        if (queueFullRefresh)
          QueueTreeRefresh();
      }

      return modified;
    }

    /// <summary>
    /// Returns null when the document no longer exists or a command is running, so callers refuse
    /// edits in those states.
    /// </summary>
    private RhinoDoc GetEditableDocument()
    {
      var doc = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
      return doc == null || doc.IsCommandRunning ? null : doc;
    }

    private void OnCellFormatting(object sender, GridCellFormatEventArgs e)
    {
      // Rows without the unavailable value are left with default formatting.
      if (e.Item is not TreeGridItem item
        || item.Values == null
        || item.Values.Length <= OutlinerValueIndex.IsUnavailable)
        return;

      // Unavailable rows get the dimmed text color in every column, and that takes precedence over
      // link coloring.
      if (item.Values[OutlinerValueIndex.IsUnavailable] is bool isUnavailable && isUnavailable)
      {
        e.ForegroundColor = OutlinerTextColors.GetText(true);
        return;
      }

      // The link color applies only in the name column and only to object-reference nodes.
      if (item.Tag is OutlinerNodeReference node
        && node.IsObjectReference
        && ReferenceEquals(e.Column, _nameColumn))
      {
        e.ForegroundColor = OutlinerTextColors.Link;
      }
    }

    /// <summary>
    /// Applies the same test as OnCellFormatting. A short values array or a non-bool entry counts
    /// as available.
    /// </summary>
    private static bool IsUnavailable(GridItem item)
    {
      return item is { Values: { } values }
        && values.Length > OutlinerValueIndex.IsUnavailable
        && values[OutlinerValueIndex.IsUnavailable] is bool isUnavailable
        && isUnavailable;
    }

    /// <summary>
    /// The filter button is created here and kept in a field, and the existing search box stretches
    /// to take the remaining width.
    /// </summary>
    private Control CreateSearchAndFilterArea()
    {
      _contentFilterButton = CreateToolbarButton(
        _icons.GetObjectFilterIcon(false, false),
        OutlinerStrings.FilterObjects,
        OnContentFilterButtonClicked,
        null);
      var searchLayout = new StackLayout
      {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Orientation = Orientation.Horizontal,
        Spacing = 3,
        VerticalContentAlignment = VerticalAlignment.Center,
        Items =
        {
          new StackLayoutItem(_searchBox, true),
          new StackLayoutItem(_contentFilterButton),
        },
      };

      return new Panel 
      { 
        Padding = new Padding(4, 3),
        Content = searchLayout
      };
    }

    /// <summary>
    /// The order sets the popup layout: consecutive pairs share a row, so the 13 entries give seven
    /// rows, the last holding only Other.
    /// </summary>
    private static KeyValuePair<OutlinerIconKind, string>[] GetObjectTypeFilterDefinitions()
    {
      return new[]
      {
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Point, OutlinerStrings.Point),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.PointCloud, OutlinerStrings.PointCloud),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Curve, OutlinerStrings.Curve),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Surface, OutlinerStrings.Surface),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Polysurface, OutlinerStrings.Polysurface),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Extrusion, OutlinerStrings.Extrusion),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Mesh, OutlinerStrings.Mesh),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.SubD, OutlinerStrings.SubD),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Block, OutlinerStrings.BlockInstance),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Annotation, OutlinerStrings.Annotation),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Light, OutlinerStrings.Light),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Hatch, OutlinerStrings.Hatch),
        new KeyValuePair<OutlinerIconKind, string>(
          OutlinerIconKind.Other, OutlinerStrings.Other),
      };
    }

    private Form CreateContentFilterPopup()
    {
      // All object types starts checked, while the individual type boxes start unchecked.
      _allObjectTypesFilter = new CheckBox
      {
        Text = OutlinerStrings.AllObjectTypes,
        Checked = true,
      };
      _allObjectTypesFilter.CheckedChanged += OnAllObjectTypesChanged;

      _objectTypeFilters = new Dictionary<OutlinerIconKind, CheckBox>();
      var objectTypeDefinitions = GetObjectTypeFilterDefinitions();
      foreach (var definition in objectTypeDefinitions)
      {
        var kind = definition.Key;
        var checkBox = new CheckBox { Text = definition.Value };
        // kind and checkBox are declared inside the loop, so each handler captures its own pair.
        checkBox.CheckedChanged += (sender, e) => OnObjectTypeChanged(kind, checkBox.Checked == true);
        _objectTypeFilters[kind] = checkBox;
      }

      var objectTypeRows = new StackLayout
      {
        Orientation = Orientation.Vertical,
        Spacing = 1,
      };
      objectTypeRows.Items.Add(_allObjectTypesFilter);
      // Example: at i = 12, i + 1 = 13 is not less than 13, so the row gets a single checkbox.
      for (int i = 0; i < objectTypeDefinitions.Length; i += 2)
      {
        var row = new StackLayout
        {
          Orientation = Orientation.Horizontal,
          Spacing = 8,
          Items =
          {
            new StackLayoutItem(_objectTypeFilters[objectTypeDefinitions[i].Key], true),
          },
        };
        if (i + 1 < objectTypeDefinitions.Length)
          row.Items.Add(new StackLayoutItem(
            _objectTypeFilters[objectTypeDefinitions[i + 1].Key], true));
        objectTypeRows.Items.Add(row);
      }

      _favoritesOnlyFilter = new CheckBox { Text = OutlinerStrings.FavoritesOnly };
      _favoritesOnlyFilter.CheckedChanged += OnFavoritesOnlyChanged;

      _selectedObjectsOnlyFilter = new CheckBox { Text = OutlinerStrings.SelectedObjectsOnly };
      _selectedObjectsOnlyFilter.CheckedChanged += OnSelectedObjectsOnlyChanged;

      _userNamedOnlyFilter = new CheckBox { Text = OutlinerStrings.UserNamedOnly };
      _userNamedOnlyFilter.CheckedChanged += OnUserNamedOnlyChanged;

      var objectTypeSeparator = new Panel
      {
        BackgroundColor = SystemColors.Control,
        Height = 1,
      };

      var filterLayout = new StackLayout
      {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Orientation = Orientation.Vertical,
        Spacing = 4,
        Items =
        {
          new StackLayoutItem(new Label 
          { 
            Text = OutlinerStrings.ObjectType, 
            Font = SystemFonts.Bold(9) 
          }),
          objectTypeSeparator,
          objectTypeRows,
          new StackLayoutItem(new Panel 
          { 
            BackgroundColor = SystemColors.Control, 
            Height = 1 
          }),
          new StackLayoutItem(new Label 
          { 
            Text = OutlinerStrings.ShowOnly, 
            Font = SystemFonts.Bold(9) 
          }),
          _selectedObjectsOnlyFilter,
          _userNamedOnlyFilter,
          _favoritesOnlyFilter,
        },
      };

      var contentPanel = new Panel
      {
        Content = new Panel
        {
          BackgroundColor = SystemColors.ControlBackground,
          Padding = new Padding(10, 8),
          Content = filterLayout,
        },
        BackgroundColor = SystemColors.Control,
        Padding = new Padding(1),
      };

      // The content is measured at the fixed popup width with a 1000 height bound. The height is
      // rounded up and kept at least 1, so the window is never empty.
      var preferredSize = contentPanel.GetPreferredSize(
        new SizeF(ContentFilterPopupWidth, 1000));
      var popup = new Form
      {
        ClientSize = new Size(
          ContentFilterPopupWidth,
          Math.Max(1, (int)Math.Ceiling(preferredSize.Height))),
        Content = contentPanel,
        Owner = _contentFilterButton.ParentWindow,
        Resizable = false,
        Topmost = false,
        WindowStyle = WindowStyle.None,
      };
      popup.KeyDown += (sender, e) =>
      {
        if (e.Key != Keys.Escape)
          return;

        e.Handled = true;
        CloseContentFilterPopup();
      };
      // The check runs later through AsyncInvoke rather than inside the focus event.
      // ReferenceEquals makes it do nothing once another popup has replaced this one.
      popup.LostFocus += (sender, e) => Application.Instance.AsyncInvoke(() =>
      {
        if (ReferenceEquals(_contentFilterPopup, popup) && !ContentFilterPopupHasFocus())
          CloseContentFilterPopup();
      });
      // Fields are cleared only while this popup is still the current one, so a closing stale
      // popup cannot null the checkboxes of a newer popup.
      popup.Closed += (sender, e) =>
      {
        if (!ReferenceEquals(_contentFilterPopup, popup))
          return;

        _contentFilterPopup = null;
        _allObjectTypesFilter = null;
        _favoritesOnlyFilter = null;
        _selectedObjectsOnlyFilter = null;
        _userNamedOnlyFilter = null;
        _objectTypeFilters = null;
      };

      return popup;
    }
  }
}
