/*
 * Handles two pointer gestures on the outliner tree and the commands that add layers. A press on
 * an object reference arms a click that reveals the object on release, unless the pointer strays
 * DragThreshold or more from the press point. A press in a state column starts a paint gesture. It
 * inverts the clicked row's visibility, lock, favorite, new-detail visibility or model visibility
 * and applies that one value to every matching row the pointer crosses. One undo record and one
 * StateGestureSession span the gesture, and the session keeps the target state and the rows and
 * ids already handled. Both gestures share mouse capture, so each releases it only while the other
 * is idle.
 */
using System.Security.Cryptography;
using Eto.Drawing;
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;
using Color = System.Drawing.Color;
using EtoColor = Eto.Drawing.Color;

namespace ObjectManager
{
  public sealed partial class ObjectOutlinerPanel : Panel, IPanel
  {
    /// <summary>
    /// True when the popup form or any of its registered focus controls has focus. With no popup
    /// and no control list, both operands fall back to false.
    /// </summary>
    private bool ChoicePopupHasFocus()
    {
      return _choicePopup?.HasFocus == true ||
             (_choicePopupFocusControls?.Any(control => control.HasFocus) ?? false);
    }

    /// <summary>
    /// Works on a local copy so that the form that was closed is the same one passed to
    /// ClearChoicePopup.
    /// </summary>
    private void CloseChoicePopup()
    {
      var popup = _choicePopup;
      if (popup is null)
        return;

      popup.Close();
      ClearChoicePopup(popup);
    }

    /// <summary>
    /// Resets the popup fields only if the given form is still the current popup, so clearing for a
    /// popup that has since been replaced leaves the newer popup's state intact.
    /// </summary>
    private void ClearChoicePopup(Form popup)
    {
      if (!ReferenceEquals(_choicePopup, popup))
        return;

      _choicePopup = null;
      _choicePopupAnchor = null;
      _choicePopupFocusControls = null;
    }

    /// <summary>
    /// Arms the click for object-reference rows only and returns false for anything else. It stores
    /// the node and press point and captures the mouse so the tree still receives the release.
    /// </summary>
    private bool BeginReferencePointer(OutlinerNodeReference node, PointF location)
    {
      if (node is null || !node.IsObjectReference)
        return false;

      _referencePointerNode = node;
      _referencePointerStartPoint = location;
      _tree.CaptureMouse();
      return true;
    }

    private void ContinueReferencePointer(PointF location)
    {
      if (_referencePointerNode is null)
        return;

      // The click stays armed only while both axes are strictly under DragThreshold. A move of
      // exactly DragThreshold on X alone already cancels it.
      if (Math.Abs(location.X - _referencePointerStartPoint.X) < DragThreshold &&
          Math.Abs(location.Y - _referencePointerStartPoint.Y) < DragThreshold)
        return;

      CancelReferencePointer();
    }

    /// <summary>
    /// On release, reveals the pressed object only if the release lands near the press point and on
    /// the same row's name cell. toggleSelection is passed through to RevealObject.
    /// </summary>
    private void CompleteReferencePointer(PointF location, bool toggleSelection)
    {
      var node = _referencePointerNode;
      var start = _referencePointerStartPoint;
      // Cancels before any check, so every exit path clears the armed node and releases capture.
      CancelReferencePointer();
      if (node is null ||
          Math.Abs(location.X - start.X) >= DragThreshold ||
          Math.Abs(location.Y - start.Y) >= DragThreshold)
        return;

      var cell = _tree.GetCellAt(location);
      var clickedNode = (cell?.Item as TreeGridItem)?.Tag as OutlinerNodeReference;
      // Rows are matched by Kind, Id and OwnerId rather than by reference, so the same object
      // listed under a different owner does not count as the pressed row.
      if (cell is null ||
          cell.Column != _nameColumn ||
          clickedNode is null ||
          !clickedNode.IsObjectReference ||
          clickedNode.Kind != node.Kind ||
          clickedNode.Id != node.Id ||
          clickedNode.OwnerId != node.OwnerId)
        return;

      RevealObject(node.Id, toggleSelection);
    }

    private void CancelReferencePointer()
    {
      _referencePointerNode = null;
      // Capture stays held while a state gesture is active, because that gesture still depends on
      // it.
      if (_tree.IsMouseCaptured && _stateGesture is null)
        _tree.ReleaseMouseCapture();
    }

    /// <summary>
    /// Starts a paint gesture if the clicked cell maps to a gesture kind and the node's current
    /// state can be read. The target state is the inverse of that state. If the clicked row is part
    /// of the selection, every selected row of the same kind is set at once; otherwise only the
    /// clicked row is set.
    /// </summary>
    private bool TryBeginStateGesture(
      RhinoDoc doc,
      GridColumn column,
      OutlinerNodeReference clickedNode,
      PointF location)
    {
      // Because && binds tighter than ||, a running command only blocks the gesture when its kind
      // is neither Visibility nor Lock.
      if (doc is null ||
          clickedNode is null ||
          !TryGetStateGestureKind(column, clickedNode, out var kind) ||
          doc.IsCommandRunning &&
          kind != StateGestureKind.Visibility &&
          kind != StateGestureKind.Lock ||
          !TryReadState(doc, clickedNode, kind, out var currentState))
        return false;

      // Ends any earlier session first, so its undo record is closed before a new one is opened.
      EndStateGesture();
      var undoRecord = doc.BeginUndoRecord(GetStateGestureUndoText(kind));
      // Example: pressing on a hidden layer reads state false, so the desired state is true and
      // every row painted in this gesture becomes visible.
      var session = new StateGestureSession(
        doc,
        kind,
        column,
        !currentState,
        location,
        undoRecord);
      _stateGesture = session;
      _dragStartPoint = location;
      _tree.CaptureMouse();

      var selectedNodes = _tree.SelectedItems
        .OfType<TreeGridItem>()
        .Select(item => item.Tag as OutlinerNodeReference)
        .Where(node => node is not null)
        .ToList();
      var clickedKey = new StateGestureNodeKey(clickedNode);
      // The clicked row is found in the selection by key equality, not by reference. Selected rows
      // whose column mapping yields a different kind are dropped from the batch.
      var nodes = selectedNodes.Any(node => new StateGestureNodeKey(node).Equals(clickedKey)) ?
        selectedNodes.Where(node => TryGetStateGestureKind(column, node, out var nodeKind) && nodeKind == kind) :
        new[] { clickedNode };

      ApplyStateGestureNodes(session, nodes);
      return true;
    }

    /// <summary>
    /// Nothing is painted until the pointer leaves the threshold box around the start point on at
    /// least one axis.
    /// </summary>
    private void ContinueStateGesture(PointF location)
    {
      var session = _stateGesture;
      if (session is null ||
          Math.Abs(location.Y - session.StartPoint.Y) < DragThreshold &&
          Math.Abs(location.X - session.StartPoint.X) < DragThreshold)
        return;

      var delta = location.Y - session.LastPaintY;
      // Rows between the last painted Y and the current Y are sampled in steps no larger than
      // max(4, RowHeight/2), so a fast drag does not skip rows. Example: RowHeight 20 gives a step
      // of 10; a delta of 35 gives ceil(3.5) = 4 samples at 8.75, 17.5, 26.25 and 35.
      var sampleStep = Math.Max(4f, _tree.RowHeight / 2f);
      // A zero delta still produces one sample; repeating a row is harmless because
      // ApplyStateGestureNodes skips rows already visited.
      var samples = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / sampleStep));
      for (var index = 1; index <= samples; index++)
      {
        var sampleY = session.LastPaintY + (delta * index / samples);
        // X stays at the start point so sampling stays in the gesture's column wherever the
        // pointer drifts sideways.
        PaintStateGestureAt(session, new PointF(session.StartPoint.X, sampleY));
      }

      session.LastPaintY = location.Y;
    }

    /// <summary>
    /// Paints a single sampled point, but only on a cell in the session's column whose node maps to
    /// the session's kind.
    /// </summary>
    private void PaintStateGestureAt(StateGestureSession session, PointF location)
    {
      var cell = _tree.GetCellAt(location);
      var node = (cell?.Item as TreeGridItem)?.Tag as OutlinerNodeReference;
      if (cell is null ||
          cell.Column != session.Column ||
          node is null ||
          !TryGetStateGestureKind(session.Column, node, out var kind) ||
          kind != session.Kind)
        return;

      ApplyStateGestureNodes(session, new[] { node });
    }

    /// <summary>
    /// Clears the session field before releasing capture. Capture is kept if a reference click is
    /// still armed.
    /// </summary>
    private void EndStateGesture()
    {
      var session = _stateGesture;
      _stateGesture = null;
      if (_tree.IsMouseCaptured && _referencePointerNode is null)
        _tree.ReleaseMouseCapture();

      if (session is null)
        return;

      try
      {
        // An undo record id of 0 means no record was opened, so there is nothing to end.
        if (session.UndoRecord != 0)
          session.Document.EndUndoRecord(session.UndoRecord);
      }
      catch
      {
      }

      if (!session.Changed)
        return;

      // The refresh uses the session's merged change, which covers every row the gesture touched.
      QueueStateRefresh(session.Change);
      session.Document.Views.Redraw();
    }

    private bool IsStateGestureTarget(GridColumn column, OutlinerNodeReference node)
    {
      return TryGetStateGestureKind(column, node, out _);
    }

    /// <summary>
    /// Maps a column and node to a gesture kind by comparing the column against the panel's own
    /// column instances. Layers, objects and group slices take Favorite, Visibility and Lock; only
    /// layers take NewDetailVisibility and ModelVisibility. Example: an object row in the model
    /// visibility column yields None and false.
    /// </summary>
    private bool TryGetStateGestureKind(
      GridColumn column,
      OutlinerNodeReference node,
      out StateGestureKind kind)
    {
      kind = StateGestureKind.None;
      if (column is null || node is null)
        return false;

      var supported = node.Kind == OutlinerNodeKind.Layer ||
                      node.Kind == OutlinerNodeKind.Object ||
                      node.Kind == OutlinerNodeKind.GroupSlice;
      if (!supported)
        return false;

      if (ReferenceEquals(column, _favoriteColumn))
        kind = StateGestureKind.Favorite;
      else if (ReferenceEquals(column, _visibilityColumn))
        kind = StateGestureKind.Visibility;
      else if (ReferenceEquals(column, _lockColumn))
        kind = StateGestureKind.Lock;
      else if (node.Kind == OutlinerNodeKind.Layer &&
               ReferenceEquals(column, _newDetailColumn))
        kind = StateGestureKind.NewDetailVisibility;
      else if (node.Kind == OutlinerNodeKind.Layer &&
               ReferenceEquals(column, _modelVisibilityColumn))
        kind = StateGestureKind.ModelVisibility;

      return kind != StateGestureKind.None;
    }

    /// <summary>
    /// Returns whether the node can be edited for the kind and outputs its current state. Deleted
    /// and reference layers or objects are rejected. The current layer is rejected for Visibility
    /// and Lock.
    /// </summary>
    private bool TryReadState(
      RhinoDoc doc,
      OutlinerNodeReference node,
      StateGestureKind kind,
      out bool state)
    {
      state = false;
      if (node.Kind == OutlinerNodeKind.Layer)
      {
        var layer = doc.Layers.FindId(node.Id);
        if (layer is null || layer.IsDeleted || layer.IsReference)
          return false;
        if (kind is StateGestureKind.Visibility or StateGestureKind.Lock &&
            layer.Index == doc.Layers.CurrentLayerIndex)
          return false;

        switch (kind)
        {
          case StateGestureKind.Favorite:
            // Favorites live in a user string decoded by FavoriteCodec. CanEdit, not the favorite
            // flag, decides whether the row can take part.
            var favorite = FavoriteCodec.Read(
              layer.GetUserString("ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite"));
            state = favorite.IsFavorite;
            return favorite.CanEdit;
          case StateGestureKind.Visibility:
            // When an ancestor hides the layer, its effective visibility is already false, so the
            // layer's own persistent visibility is read instead.
            var hiddenByParent = HasMatchingAncestor(
              doc,
              layer,
              parent => !parent.IsVisible);
            state = hiddenByParent
              ? layer.PersistentVisibility
              : layer.IsVisible;
            return true;
          case StateGestureKind.Lock:
            // The lock case mirrors visibility: under a locked ancestor, the layer's own
            // persistent locking is what the gesture reads.
            var lockedByParent = HasMatchingAncestor(
              doc,
              layer,
              parent => parent.IsLocked);
            state = lockedByParent
              ? layer.GetPersistentLocking()
              : layer.IsLocked;
            return true;
          case StateGestureKind.NewDetailVisibility:
            state = layer.PerViewportIsVisibleInNewDetails;
            return true;
          case StateGestureKind.ModelVisibility:
            state = layer.ModelIsVisible;
            return true;
        }
        return false;
      }

      if (node.Kind == OutlinerNodeKind.Object)
      {
        var rhinoObject = doc.Objects.FindId(node.Id);
        if (rhinoObject is null || rhinoObject.IsDeleted || rhinoObject.IsReference)
          return false;
        switch (kind)
        {
          case StateGestureKind.Favorite:
            var favorite = FavoriteCodec.Read(
              rhinoObject.Attributes.GetUserString(
                "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite"));
            state = favorite.IsFavorite;
            return favorite.CanEdit;
          case StateGestureKind.Visibility:
            state = !rhinoObject.IsHidden;
            return true;
          case StateGestureKind.Lock:
            state = rhinoObject.IsLocked;
            return true;
        }
        return false;
      }

      if (node.Kind != OutlinerNodeKind.GroupSlice)
        return false;

      if (kind == StateGestureKind.Favorite)
      {
        if (_favoriteStore is null ||
            _documentModel is null ||
            !_documentModel.GroupsById.TryGetValue(node.Id, out var group) ||
            !group.CanEditFavorite)
          return false;
        state = group.IsFavorite;
        return true;
      }

      // Group visibility and lock are derived from the editable members; a group with no editable
      // members cannot take part.
      var members = GetEditableGroupMembers(doc, node);
      if (members.Count == 0)
        return false;
      if (kind == StateGestureKind.Visibility)
      {
        // A group reads as visible only when every member is shown. Example: three members with
        // one hidden read as false, so the gesture shows all three.
        state = members.All(member => !member.IsHidden);
        return true;
      }
      if (kind == StateGestureKind.Lock)
      {
        state = members.All(member => member.IsLocked);
        return true;
      }
      return false;
    }

    /// <summary>
    /// Applies the session state to nodes not yet visited. VisitedNodes.Add returns false for a key
    /// seen before, so each row is applied at most once per gesture even when sampled many times.
    /// </summary>
    private void ApplyStateGestureNodes(
      StateGestureSession session,
      IEnumerable<OutlinerNodeReference> nodes)
    {
      if (session is null || nodes is null)
        return;

      var newNodes = new List<OutlinerNodeReference>();
      foreach (var node in nodes)
      {
        if (node is not null &&
            TryGetStateGestureKind(
              session.Column,
              node,
              out var kind) &&
            kind == session.Kind &&
            session.VisitedNodes.Add(new StateGestureNodeKey(node)))
          newNodes.Add(node);
      }
      if (newNodes.Count == 0)
        return;

      var change = new OutlinerStateChange();
      var previousChange = _activeStateChange;
      // Installs a fresh change as the active one for the duration of the apply. The finally block
      // restores the previous one, even if an apply throws.
      _activeStateChange = change;
      var changed = false;
      try
      {
        foreach (var node in newNodes)
          changed |= ApplyStateGestureNode(session, node, change);
      }
      finally
      {
        _activeStateChange = previousChange;
      }

      if (!changed)
        return;
      // Each batch that changes something is merged into the session and refreshed and redrawn
      // immediately, so the painting shows while the pointer is still moving.
      session.Changed = true;
      session.Change.Merge(change);
      QueueStateRefresh(change);
      session.Document.Views.Redraw();
    }

    /// <summary>
    /// Sends layers and objects to their own appliers. Group slices are applied once per group id,
    /// so several slices of one group in a drag act only once.
    /// </summary>
    private bool ApplyStateGestureNode(
      StateGestureSession session,
      OutlinerNodeReference node,
      OutlinerStateChange change)
    {
      if (node.Kind == OutlinerNodeKind.Layer)
      {
        return ApplyLayerGestureState(
          session.Document,
          node.Id,
          session.Kind,
          session.DesiredState,
          change);
      }

      if (node.Kind == OutlinerNodeKind.Object)
      {
        return ApplyObjectGestureState(
          session,
          node.Id,
          session.Kind,
          session.DesiredState,
          change);
      }

      if (node.Kind != OutlinerNodeKind.GroupSlice ||
          !session.ProcessedGroupIds.Add(node.Id))
        return false;

      if (session.Kind == StateGestureKind.Favorite)
      {
        // Group favorites go through the favorite store rather than through member attributes.
        if (_favoriteStore is null ||
            !_favoriteStore.SetFavorites(
              session.Document,
              new[] { node.Id },
              session.DesiredState,
              true))
          return false;
        change.AddFavoriteGroups(new[] { node.Id });
        return true;
      }

      var changed = false;
      // Other group kinds apply to each editable member; ApplyObjectGestureState skips objects
      // already handled in this session.
      foreach (var member in GetEditableGroupMembers(session.Document, node))
        changed |= ApplyObjectGestureState(
          session,
          member.Id,
          session.Kind,
          session.DesiredState,
          change);
      return changed;
    }

    /// <summary>
    /// Applies one state to a layer and reports whether the layer table accepted the change. Each
    /// changed layer is recorded in the change under a category matching the kind.
    /// </summary>
    private bool ApplyLayerGestureState(
      RhinoDoc doc,
      Guid layerId,
      StateGestureKind kind,
      bool desiredState,
      OutlinerStateChange change)
    {
      var layer = doc.Layers.FindId(layerId);
      if (layer is null || layer.IsDeleted || layer.IsReference)
        return false;
      if (kind is StateGestureKind.Visibility or StateGestureKind.Lock &&
          layer.Index == doc.Layers.CurrentLayerIndex)
        return false;

      if (kind == StateGestureKind.Visibility)
      {
        var hiddenByParent = HasMatchingAncestor(
          doc,
          layer,
          parent => !parent.IsVisible);
        // Under a hidden parent, only the persistent setting changes and the layer stays hidden by
        // its parent. Otherwise both the visible flag and the persistent setting are set, and the
        // call is a no-op only when both already match.
        if (hiddenByParent)
        {
          if (layer.PersistentVisibility == desiredState)
            return false;
          layer.SetPersistentVisibility(desiredState);
        }
        else
        {
          if (layer.IsVisible == desiredState &&
              layer.PersistentVisibility == desiredState)
            return false;
          layer.IsVisible = desiredState;
          layer.SetPersistentVisibility(desiredState);
        }
        var visibilityChanged = doc.Layers.Modify(
          layer,
          layer.Id,
          true);
        if (visibilityChanged)
          change.AddLayers(new[] { layer.Id });
        return visibilityChanged;
      }

      if (kind == StateGestureKind.Lock)
      {
        var lockedByParent = HasMatchingAncestor(
          doc,
          layer,
          parent => parent.IsLocked);
        var changed = false;
        // Locking a layer not locked by a parent first runs SynchronizeDescendantVisibilityIntent.
        // A change there alone still counts and records the layer.
        if (!lockedByParent && desiredState)
          changed |= SynchronizeDescendantVisibilityIntent(doc, layer.Id);
        var lockChanged = false;
        // Under a locked parent, only the persistent locking is written, as with visibility.
        if (lockedByParent)
        {
          if (layer.GetPersistentLocking() != desiredState)
          {
            layer.SetPersistentLocking(desiredState);
            lockChanged = true;
          }
        }
        else if (layer.IsLocked != desiredState)
        {
          layer.IsLocked = desiredState;
          lockChanged = true;
        }
        if (lockChanged)
          changed |= doc.Layers.Modify(layer, layer.Id, true);
        if (changed)
          change.AddLayers(new[] { layer.Id });
        return changed;
      }

      if (kind == StateGestureKind.Favorite)
      {
        var favorite = FavoriteCodec.Read(
          layer.GetUserString("ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite"));
        if (!favorite.CanEdit || favorite.IsFavorite == desiredState)
          return false;

        // The favorite flag is written onto detached settings and committed through Modify, rather
        // than by changing the live layer directly.
        var settings = CreateDetachedLayerSettings(layer);
        settings.SetUserString(
          "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite",
          FavoriteCodec.Write(desiredState));
        var favoriteChanged = doc.Layers.Modify(
          settings,
          layer.Id,
          true);
        if (favoriteChanged)
          change.AddFavoriteLayers(new[] { layer.Id });
        return favoriteChanged;
      }

      if (kind == StateGestureKind.NewDetailVisibility)
      {
        if (layer.PerViewportIsVisibleInNewDetails == desiredState)
          return false;
        layer.PerViewportIsVisibleInNewDetails = desiredState;
      }
      else if (kind == StateGestureKind.ModelVisibility)
      {
        if (layer.ModelIsVisible == desiredState)
          return false;
        layer.ModelIsVisible = desiredState;
      }
      else
      {
        return false;
      }

      // New-detail and model visibility are recorded as layer property changes rather than as
      // plain layer changes.
      var propertyChanged = doc.Layers.Modify(
        layer,
        layer.Id,
        true);
      if (propertyChanged)
        change.AddLayerProperties(new[] { layer.Id });
      return propertyChanged;
    }

    /// <summary>
    /// Applies one state to an object once per session. ProcessedObjectIds dedupes objects reached
    /// both as a row and as a group member.
    /// </summary>
    private bool ApplyObjectGestureState(
      StateGestureSession session,
      Guid objectId,
      StateGestureKind kind,
      bool desiredState,
      OutlinerStateChange change)
    {
      if (!session.ProcessedObjectIds.Add(objectId))
        return false;

      var rhinoObject = session.Document.Objects.FindId(objectId);
      if (rhinoObject is null || rhinoObject.IsDeleted || rhinoObject.IsReference)
        return false;

      if (kind == StateGestureKind.Visibility)
      {
        // !IsHidden is the current visibility, so equality with desiredState means the object is
        // already in the desired state.
        if (!rhinoObject.IsHidden == desiredState)
          return false;
        var changed = desiredState ?
          session.Document.Objects.Show(objectId, true) :
          session.Document.Objects.Hide(objectId, true);
        if (changed)
          change.AddObjects(new[] { objectId });
        return changed;
      }

      if (kind == StateGestureKind.Lock)
      {
        if (rhinoObject.IsLocked == desiredState)
          return false;
        var changed = desiredState ?
          session.Document.Objects.Lock(objectId, true) :
          session.Document.Objects.Unlock(objectId, true);
        if (changed)
          change.AddObjects(new[] { objectId });
        return changed;
      }

      if (kind != StateGestureKind.Favorite)
        return false;

      var favorite = FavoriteCodec.Read(
        rhinoObject.Attributes.GetUserString("ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite"));
      if (!favorite.CanEdit || favorite.IsFavorite == desiredState)
        return false;

      // The favorite is written on a duplicate of the attributes and committed through
      // ModifyAttributes; a refused modify records nothing.
      var attributes = rhinoObject.Attributes.Duplicate();
      attributes.SetUserString(
        "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite",
        FavoriteCodec.Write(desiredState));
      if (!session.Document.Objects.ModifyAttributes(objectId, attributes, true))
        return false;
      change.AddFavoriteObjects(new[] { objectId });
      return true;
    }

    /// <summary>
    /// Picks the undo label for the gesture kind; any unlisted kind falls back to the visibility
    /// label.
    /// </summary>
    private static string GetStateGestureUndoText(StateGestureKind kind)
    {
      return kind switch
      {
        StateGestureKind.Visibility => OutlinerStrings.UndoChangeVisibility,
        StateGestureKind.Lock => OutlinerStrings.UndoChangeLock,
        StateGestureKind.Favorite => OutlinerStrings.UndoChangeFavorites,
        StateGestureKind.NewDetailVisibility => OutlinerStrings.UndoChangeNewDetailVisibility,
        StateGestureKind.ModelVisibility => OutlinerStrings.UndoChangeModelVisibility,
        _ => OutlinerStrings.UndoChangeVisibility
      };
    }

    private void OnAddLayerAlternateMouseDown(object sender, MouseEventArgs e)
    {
      // The alternate press creates the layer with a random palette color.
      CreateLayerAtCurrentHierarchy(true);
    }

    private void OnAddSublayerAlternateMouseDown(object sender, MouseEventArgs e)
    {
      CreateSublayerFromSelection(true);
    }

    /// <summary>
    /// Creates a layer beside the anchor layer, under the anchor's parent. Nothing happens without
    /// an editable document or a resolvable anchor.
    /// </summary>
    private void CreateLayerAtCurrentHierarchy(bool randomColor)
    {
      var doc = GetEditableDocument();
      if (doc is null)
        return;

      var anchor = ResolveNewLayerAnchor(doc);
      if (anchor is null)
        return;

      CreateLayer(doc, anchor.ParentLayerId, null, randomColor, OutlinerStrings.UndoNewLayer);
    }

    /// <summary>
    /// The anchor is the primary layer if it is among the selected editable layers, else the first
    /// selected one. With no selection it is the current layer, unless that layer is deleted.
    /// </summary>
    private Layer ResolveNewLayerAnchor(RhinoDoc doc)
    {
      if (doc is null)
        return null;

      var selectedLayers = GetSelectedEditableLayers(doc);
      if (selectedLayers.Count > 0)
      {
        return selectedLayers.FirstOrDefault(layer => layer.Id == _primaryLayerId)
          ?? selectedLayers[0];
      }

      var current = doc.Layers.CurrentLayer;
      return current is not null && !current.IsDeleted ? current : null;
    }

    private void CreateSiblingLayer(RhinoDoc doc, Guid siblingLayerId, bool randomColor)
    {
      var siblingLayer = doc?.Layers.FindId(siblingLayerId);
      if (siblingLayer is null || siblingLayer.IsDeleted)
        return;

      CreateLayer(
        doc,
        siblingLayer.ParentLayerId,
        null,
        randomColor,
        OutlinerStrings.UndoNewLayer);
    }

    private void CreateRootLayer(RhinoDoc doc, bool randomColor)
    {
      // Guid.Empty as the parent places the new layer at the top level.
      CreateLayer(doc, Guid.Empty, null, randomColor, OutlinerStrings.UndoNewLayer);
    }

    private void CreateSublayerFromSelection(bool randomColor)
    {
      var doc = GetEditableDocument();
      if (doc is null)
        return;

      var selectedLayers = GetSelectedEditableLayers(doc);
      // Zero or several selected layers do nothing; a sublayer needs exactly one parent.
      if (selectedLayers.Count != 1)
        return;

      CreateSublayer(doc, selectedLayers[0].Id, randomColor);
    }

    /// <summary>
    /// The sublayer takes the parent's color unless a random color is requested. Deleted or
    /// reference parents are refused.
    /// </summary>
    private void CreateSublayer(RhinoDoc doc, Guid parentLayerId, bool randomColor)
    {
      var parentLayer = doc?.Layers.FindId(parentLayerId);
      if (parentLayer is null || parentLayer.IsDeleted || parentLayer.IsReference)
        return;

      CreateLayer(
        doc,
        parentLayer.Id,
        parentLayer.Color,
        randomColor,
        OutlinerStrings.UndoNewSublayer);
    }

    /// <summary>
    /// Builds the layer from default properties. Color precedence is random, then inherited, then
    /// the default.
    /// </summary>
    private void CreateLayer(
      RhinoDoc doc,
      Guid parentLayerId,
      Color? inheritedColor,
      bool randomColor,
      string undoDescription)
    {
      if (doc is null)
        return;

      // The search is cleared before the layer is added.
      ClearSearchForLayerCreation();
      var layer = Layer.GetDefaultLayerProperties();
      layer.ParentLayerId = parentLayerId;

      if (randomColor)
      {
        layer.Color = NextRandomLayerColor();
      }
      else if (inheritedColor.HasValue)
      {
        layer.Color = inheritedColor.Value;
      }

      var undoRecord = doc.BeginUndoRecord(undoDescription);
      int index;
      try
      {
        // The undo record is ended in finally, even if Add throws. A negative index means the add
        // failed, and preparation is skipped.
        index = doc.Layers.Add(layer);
      }
      finally
      {
        if (undoRecord != 0)
          doc.EndUndoRecord(undoRecord);
      }
      if (index >= 0)
      {
        PrepareNewLayer(doc, index, parentLayerId);
      }
    }

    private static Color NextRandomLayerColor()
    {
      // Locks around the shared generator and picks one entry from the RandomLayerColors palette.
      lock (LayerColorRandomSync)
      {
        return RandomLayerColors[LayerColorRandom.Next(RandomLayerColors.Length)];
      }
    }

    private IList<Layer> GetSelectedEditableLayers(RhinoDoc doc)
    {
      // Resolves the selection to canonical nodes before filtering for editable layers.
      return GetSelectedEditableLayers(doc, GetSelectedCanonicalNodes());
    }
  }
}
