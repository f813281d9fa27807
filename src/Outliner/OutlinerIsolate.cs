/*
 * Tracks one outliner isolate operation carried out by a native Rhino command.
 * BeginNativeIsolation records the targets and the objects already hidden or locked.
 * CompleteNativeIsolation compares that with the state after the command to find the objects the
 * command suppressed. The state then answers display queries for layer, group and object rows.
 * Requests and snapshots copy the id sets into new HashSets, so a snapshot can be stored and later
 * passed to Restore, after MatchesDocument confirms it still fits the document. Layer and group
 * answers come from context sets that only RebuildPresentation fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Outliner;

/// <summary>
/// Carries the isolate targets into a later run. It copies the given ids into its own sets, and a
/// null sequence becomes an empty set.
/// </summary>
internal sealed class OutlinerIsolateRequest
{
  public OutlinerIsolateRequest(OutlinerIsolateTargetKind kind, IEnumerable<Guid> nodeIds, IEnumerable<Guid> objectIds)
  {
    Kind = kind;
    NodeIds = new HashSet<Guid>(nodeIds ?? Enumerable.Empty<Guid>());
    ObjectIds = new HashSet<Guid>(objectIds ?? Enumerable.Empty<Guid>());
  }

  public OutlinerIsolateTargetKind Kind { get; }
  public HashSet<Guid> NodeIds { get; }
  public HashSet<Guid> ObjectIds { get; }
}

internal sealed class OutlinerIsolateSnapshot
{
  public OutlinerIsolateSnapshot(
    OutlinerIsolationMode mode,
    OutlinerIsolateTargetKind targetKind,
    IEnumerable<Guid> targetNodeIds,
    IEnumerable<Guid> targetObjectIds,
    IEnumerable<Guid> suppressedObjectIds)
  {
    Mode = mode;
    TargetKind = targetKind;
    TargetNodeIds = new HashSet<Guid>(targetNodeIds ?? Enumerable.Empty<Guid>());
    TargetObjectIds = new HashSet<Guid>(targetObjectIds ?? Enumerable.Empty<Guid>());
    SuppressedObjectIds = new HashSet<Guid>(suppressedObjectIds ?? Enumerable.Empty<Guid>());
  }

  public OutlinerIsolationMode Mode { get; }
  public OutlinerIsolateTargetKind TargetKind { get; }
  public HashSet<Guid> TargetNodeIds { get; }
  public HashSet<Guid> TargetObjectIds { get; }
  public HashSet<Guid> SuppressedObjectIds { get; }
  /// <summary>
  /// A snapshot with no mode, no target kind or zero target objects is inert: CreateRequest returns
  /// null for it and Restore leaves the state cleared.
  /// </summary>
  public bool IsActive => Mode != OutlinerIsolationMode.None
    && TargetKind != OutlinerIsolateTargetKind.None
    && TargetObjectIds.Count > 0;

  /// <summary>
  /// Goes through the constructor, which builds new HashSets, so changing the clone's sets leaves
  /// this snapshot unchanged.
  /// </summary>
  public OutlinerIsolateSnapshot Clone()
  {
    return new OutlinerIsolateSnapshot(
      Mode,
      TargetKind,
      TargetNodeIds,
      TargetObjectIds,
      SuppressedObjectIds);
  }

  public OutlinerIsolateRequest? CreateRequest()
  {
    return IsActive
      ? new OutlinerIsolateRequest(TargetKind, TargetNodeIds, TargetObjectIds)
      : null;
  }
}

internal sealed class OutlinerIsolateState
{
  private readonly HashSet<Guid> _targetNodeIds = new();
  private readonly HashSet<Guid> _targetObjectIds = new();
  /// <summary>
  /// Ids that were already hidden or locked before the native command ran. CompleteNativeIsolation
  /// subtracts them so they are never counted as suppressed.
  /// </summary>
  private readonly HashSet<Guid> _affectedObjectIdsBeforeCommand = new();
  private readonly HashSet<Guid> _suppressedObjectIds = new();
  /// <summary>
  /// The four context sets hold the layer ancestors and the groups of target and suppressed
  /// objects. RebuildPresentation recomputes them.
  /// </summary>
  private readonly HashSet<Guid> _targetLayerContext = new();
  private readonly HashSet<Guid> _suppressedLayerContext = new();
  private readonly HashSet<Guid> _targetGroupContext = new();
  private readonly HashSet<Guid> _suppressedGroupContext = new();

  public bool IsActive { get; private set; }
  /// <summary>
  /// True between BeginNativeIsolation and CompleteNativeIsolation.
  /// </summary>
  public bool IsCapturing { get; private set; }
  public OutlinerIsolateTargetKind TargetKind { get; private set; }
  public OutlinerIsolationMode Mode { get; private set; }

  public IEnumerable<Guid> GetAffectedObjectIds()
  {
    return _targetObjectIds.Concat(_suppressedObjectIds).Distinct().ToList();
  }

  public OutlinerIsolateRequest? CreateRequest()
  {
    // Validate can empty _targetObjectIds while IsActive stays true, so the mode, kind and count
    // are checked again here.
    if (!IsActive
      || Mode == OutlinerIsolationMode.None
      || TargetKind == OutlinerIsolateTargetKind.None
      || _targetObjectIds.Count == 0)
    {
      return null;
    }

    return new OutlinerIsolateRequest(TargetKind, _targetNodeIds, _targetObjectIds);
  }

  public OutlinerIsolateSnapshot? CreateSnapshot()
  {
    // Checks only IsActive, so this can return a snapshot with no targets; that snapshot's own
    // IsActive is then false.
    return IsActive
      ? new OutlinerIsolateSnapshot(Mode, TargetKind, _targetNodeIds, _targetObjectIds, _suppressedObjectIds)
      : null;
  }

  public void Restore(OutlinerIsolateSnapshot? snapshot)
  {
    // Clears first, so a null or inactive snapshot leaves the state fully reset rather than partly
    // kept.
    Clear();
    if (snapshot is null || !snapshot.IsActive)
    {
      return;
    }

    Mode = snapshot.Mode;
    TargetKind = snapshot.TargetKind;
    _targetNodeIds.UnionWith(snapshot.TargetNodeIds);
    _targetObjectIds.UnionWith(snapshot.TargetObjectIds);
    _suppressedObjectIds.UnionWith(snapshot.SuppressedObjectIds);
    IsActive = true;
  }

  public bool MatchesDocument(RhinoDoc? doc)
  {
    if (!IsActive || doc is null)
    {
      return false;
    }

    // Explicit targets may intentionally become visible. Every suppressed
    // sibling must still hold its completed Rhino state, so an MDI closure or
    // another file switch cannot reuse this root-document snapshot.
    foreach (var id in _suppressedObjectIds)
    {
      // Missing or deleted objects are skipped and do not count against the match.
      var rhinoObject = doc.Objects.FindId(id);
      if (rhinoObject is null || rhinoObject.IsDeleted)
      {
        continue;
      }

      if (Mode == OutlinerIsolationMode.Visibility && !rhinoObject.IsHidden)
      {
        return false;
      }

      if (Mode == OutlinerIsolationMode.Lock && !rhinoObject.IsLocked)
      {
        return false;
      }
    }

    return true;
  }

  public void BeginNativeIsolation(RhinoDoc? doc, OutlinerIsolateRequest? request, OutlinerIsolationMode mode)
  {
    // Starting a capture discards any earlier isolation state.
    Clear();
    IsCapturing = true;
    Mode = mode;
    // With no request, the kind defaults to Object and the targets come from the current
    // selection.
    TargetKind = request?.Kind ?? OutlinerIsolateTargetKind.Object;

    if (request is not null)
    {
      _targetNodeIds.UnionWith(request.NodeIds);
      _targetObjectIds.UnionWith(request.ObjectIds);
    }
    else if (doc is not null)
    {
      // The two false arguments leave lights and grips out of the selected objects.
      _targetObjectIds.UnionWith(doc.Objects.GetSelectedObjects(false, false).Select(item => item.Id));
      // Object ids also serve as node ids, so GetObjectState and IsExplicitTarget treat the
      // selected objects as explicit targets.
      _targetNodeIds.UnionWith(_targetObjectIds);
    }

    // Must run before the native command changes anything, because this records the objects that
    // are hidden or locked beforehand.
    _affectedObjectIdsBeforeCommand.UnionWith(GetAffectedStateObjectIds(doc, mode));
  }

  public void CompleteNativeIsolation(RhinoDoc? doc, bool succeeded)
  {
    // A Complete call with no matching Begin does nothing.
    if (!IsCapturing)
    {
      return;
    }

    IsCapturing = false;
    if (!succeeded)
    {
      Clear();
      return;
    }

    // Compares after with before. Example: hidden before {A}, hidden after {A, B, C}, so
    // suppressed becomes {B, C}, and A, which was hidden already, is not claimed.
    _suppressedObjectIds.UnionWith(GetAffectedStateObjectIds(doc, Mode));
    _suppressedObjectIds.ExceptWith(_affectedObjectIdsBeforeCommand);
    IsActive = true;
  }

  public void Validate(RhinoDoc? doc)
  {
    if (!IsActive || doc is null)
    {
      return;
    }

    // Drops only ids that the document can no longer find. The mode and the target kind stay as
    // they are.
    _targetObjectIds.RemoveWhere(id => doc.Objects.FindId(id) is null);
    _suppressedObjectIds.RemoveWhere(id => doc.Objects.FindId(id) is null);
  }

  /// <summary>
  /// Clears a suppressed object that the user manually changed afterward.
  /// Restore then leaves that object untouched while returning the others to
  /// their captured native visibility or lock state.
  /// </summary>
  public void ReleaseManuallyChangedObject(Guid id)
  {
    _suppressedObjectIds.Remove(id);
  }

  public void RebuildPresentation(OutlinerDocumentModel model)
  {
    // Clears the context sets even when inactive, so an inactive state never reports layer or
    // group context.
    _targetLayerContext.Clear();
    _suppressedLayerContext.Clear();
    _targetGroupContext.Clear();
    _suppressedGroupContext.Clear();
    if (!IsActive || model is null)
    {
      return;
    }

    // ToDictionary throws if the model holds two layers or two objects with the same Id.
    var layers = model.Layers.ToDictionary(item => item.Id);
    var objects = model.Objects.ToDictionary(item => item.Id);
    AddLayerContexts(_targetObjectIds, objects, layers, _targetLayerContext);
    AddLayerContexts(_suppressedObjectIds, objects, layers, _suppressedLayerContext);

    foreach (var group in model.Groups)
    {
      // A group with both target and suppressed members goes into both sets; GetGroupState then
      // lets the target context win.
      if (group.MemberIds.Any(_targetObjectIds.Contains))
      {
        _targetGroupContext.Add(group.Id);
      }

      if (group.MemberIds.Any(_suppressedObjectIds.Contains))
      {
        _suppressedGroupContext.Add(group.Id);
      }
    }
  }

  public OutlinerIsolateVisualState GetLayerState(Guid layerId, OutlinerIsolationMode mode)
  {
    if (!IsActive || Mode != mode)
    {
      return OutlinerIsolateVisualState.None;
    }

    // A layer counts as an explicit target only when the isolate targeted layers.
    if (TargetKind == OutlinerIsolateTargetKind.Layer && _targetNodeIds.Contains(layerId))
    {
      return OutlinerIsolateVisualState.Target;
    }

    // A layer that holds a target object, or is an ancestor of one, stays neutral even if it also
    // holds suppressed objects.
    if (_targetLayerContext.Contains(layerId))
    {
      return OutlinerIsolateVisualState.None;
    }

    return _suppressedLayerContext.Contains(layerId)
      ? OutlinerIsolateVisualState.Suppressed
      : OutlinerIsolateVisualState.None;
  }

  public OutlinerIsolateVisualState GetGroupState(Guid groupId, OutlinerIsolationMode mode)
  {
    if (!IsActive || Mode != mode)
    {
      return OutlinerIsolateVisualState.None;
    }

    if (TargetKind == OutlinerIsolateTargetKind.Group && _targetNodeIds.Contains(groupId))
    {
      return OutlinerIsolateVisualState.Target;
    }

    if (_targetGroupContext.Contains(groupId))
    {
      return OutlinerIsolateVisualState.None;
    }

    return _suppressedGroupContext.Contains(groupId)
      ? OutlinerIsolateVisualState.Suppressed
      : OutlinerIsolateVisualState.None;
  }

  public OutlinerIsolateVisualState GetObjectState(Guid objectId, OutlinerIsolationMode mode)
  {
    if (!IsActive || Mode != mode)
    {
      return OutlinerIsolateVisualState.None;
    }

    // Objects have no context step; they are either an explicit target, suppressed, or neither.
    if (TargetKind == OutlinerIsolateTargetKind.Object && _targetNodeIds.Contains(objectId))
    {
      return OutlinerIsolateVisualState.Target;
    }

    return _suppressedObjectIds.Contains(objectId)
      ? OutlinerIsolateVisualState.Suppressed
      : OutlinerIsolateVisualState.None;
  }

  public bool IsExplicitTarget(OutlinerNodeReference? node, OutlinerIsolationMode mode)
  {
    if (!IsActive || Mode != mode || node is null || !_targetNodeIds.Contains(node.Id))
    {
      return false;
    }

    // The node kind must agree with the target kind; a group target matches GroupSlice nodes.
    return TargetKind switch
    {
      OutlinerIsolateTargetKind.Layer => node.Kind == OutlinerNodeKind.Layer,
      OutlinerIsolateTargetKind.Group => node.Kind == OutlinerNodeKind.GroupSlice,
      OutlinerIsolateTargetKind.Object => node.Kind == OutlinerNodeKind.Object,
      _ => false
    };
  }

  public void Clear()
  {
    IsActive = false;
    IsCapturing = false;
    TargetKind = OutlinerIsolateTargetKind.None;
    Mode = OutlinerIsolationMode.None;
    _targetNodeIds.Clear();
    _targetObjectIds.Clear();
    _affectedObjectIdsBeforeCommand.Clear();
    _suppressedObjectIds.Clear();
    _targetLayerContext.Clear();
    _suppressedLayerContext.Clear();
    _targetGroupContext.Clear();
    _suppressedGroupContext.Clear();
  }

  private static void AddLayerContexts(
    IEnumerable<Guid> objectIds,
    IDictionary<Guid, OutlinerObjectModel> objectsById,
    IDictionary<Guid, OutlinerLayerModel> layersById,
    ISet<Guid> destination)
  {
    foreach (var objectId in objectIds)
    {
      if (!objectsById.TryGetValue(objectId, out var item))
      {
        continue;
      }

      var layerId = item.LayerId;
      var visited = new HashSet<Guid>();
      // Walks up the parent chain. Example: an object on layer C with C→B→A→empty adds C, B and A.
      // The visited set stops cycles, and a parent id missing from the model is still added before
      // the walk stops.
      while (layerId != Guid.Empty && visited.Add(layerId))
      {
        destination.Add(layerId);
        if (!layersById.TryGetValue(layerId, out var layer))
        {
          break;
        }

        layerId = layer.ParentId;
      }
    }
  }

  private static IEnumerable<Guid> GetHiddenObjectIds(RhinoDoc? doc)
  {
    if (doc is null)
    {
      return Enumerable.Empty<Guid>();
    }

    // Covers hidden, locked, reference and light objects, and leaves out deleted objects, grips,
    // phantoms and instance definition objects.
    var settings = new ObjectEnumeratorSettings
    {
      ActiveObjects = true,
      DeletedObjects = false,
      HiddenObjects = true,
      IdefObjects = false,
      IncludeGrips = false,
      IncludeLights = true,
      IncludePhantoms = false,
      LockedObjects = true,
      NormalObjects = true,
      ReferenceObjects = true
    };

    return doc.Objects.GetObjectList(settings)
      .Where(item => item is not null && item.IsHidden)
      .Select(item => item.Id)
      .ToList();
  }

  private static IEnumerable<Guid> GetAffectedStateObjectIds(RhinoDoc? doc, OutlinerIsolationMode mode)
  {
    // Visibility mode collects hidden objects, Lock mode collects locked objects, and any other
    // mode or a null document yields nothing.
    if (mode == OutlinerIsolationMode.Visibility)
    {
      return GetHiddenObjectIds(doc);
    }

    if (mode != OutlinerIsolationMode.Lock || doc is null)
    {
      return Enumerable.Empty<Guid>();
    }

    var settings = new ObjectEnumeratorSettings
    {
      ActiveObjects = true,
      DeletedObjects = false,
      HiddenObjects = true,
      IdefObjects = false,
      IncludeGrips = false,
      IncludeLights = true,
      IncludePhantoms = false,
      LockedObjects = true,
      NormalObjects = true,
      ReferenceObjects = true
    };

    return doc.Objects.GetObjectList(settings)
      .Where(item => item is not null && item.IsLocked)
      .Select(item => item.Id)
      .ToList();
  }
}
