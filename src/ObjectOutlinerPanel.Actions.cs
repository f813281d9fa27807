/*
 * Applies the outliner panel's edits to the Rhino document: deleting, grouping, ungrouping and
 * enabling toolbar buttons, plus the small helper types these actions use. The tree's selected
 * items pass through GetSelectedCanonicalNodes, which keeps only items in the current _snapshot,
 * and then into resolvers that map node references to live Rhino layers, groups and objects,
 * dropping missing, deleted and reference items. Each edit runs through ModifyDocument with an
 * undo label and a lambda that reports whether anything changed. After a delete that changed the
 * document, the panel's cached selection ids and primary layer id are pruned. Both layer-delete
 * callers order layers by descending GetLayerDepth before handing them to DeleteLayersCore.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;

namespace ObjectManager;

public sealed partial class ObjectOutlinerPanel : Panel, IPanel
{
    /// <summary>
    /// Maps selected Layer nodes to live, non-reference layers and returns an empty list for a null
    /// document. A null node sequence counts as empty. GroupBy on Id keeps one entry when several
    /// nodes point to the same layer. UpdateToolbarButtonState enables add-sublayer only when
    /// exactly one layer comes back.
    /// </summary>
    private static IList<Rhino.DocObjects.Layer> GetSelectedEditableLayers(RhinoDoc? doc, IEnumerable<OutlinerNodeReference>? selectedNodes)
    {
        if (doc == null)
        {
            return new List<Rhino.DocObjects.Layer>();
        }

        return (selectedNodes ?? Enumerable.Empty<OutlinerNodeReference>())
            .Where(node => node.Kind == OutlinerNodeKind.Layer)
            .Select(node => doc.Layers.FindId(node.Id))
            .Where(layer => layer != null && !layer.IsDeleted && !layer.IsReference)
            .GroupBy(layer => layer.Id)
            .Select(group => group.First())
            .ToList();
    }

    /// <summary>
    /// Returns the node references of selected tree items that belong to the current snapshot, so
    /// items left over from an earlier build are ignored. Canonical nodes pass, and GroupSlice
    /// nodes pass whether or not they are canonical. With no snapshot the result is empty.
    /// </summary>
    private IList<OutlinerNodeReference> GetSelectedCanonicalNodes()
    {
        if (_snapshot == null)
        {
            return new List<OutlinerNodeReference>();
        }

        return _tree.SelectedItems
            .OfType<TreeGridItem>()
            .Where(_snapshot.Contains)
            .Select(item => item.Tag as OutlinerNodeReference)
            .Where(node => node != null && (node.IsCanonical || node.Kind == OutlinerNodeKind.GroupSlice))
            .Cast<OutlinerNodeReference>()
            .ToList();
    }

    /// <summary>
    /// Builds the delete targets. Object ids come from selected Object nodes and from every member
    /// of selected group slices, and the HashSet merges repeats. For example, selecting object A
    /// together with a group slice whose members are A and B yields objects {A, B} and one group.
    /// </summary>
    private DeleteSelection ResolveDeleteSelection(RhinoDoc? doc)
    {
        var selection = new DeleteSelection();
        if (doc == null || _documentModel == null)
        {
            return selection;
        }

        var selectedNodes = GetSelectedCanonicalNodes();
        var directObjectIds = new HashSet<Guid>(
            selectedNodes
                .Where(node => node.Kind == OutlinerNodeKind.Object)
                .Select(node => node.Id));
        var groupIds = new HashSet<Guid>(
            selectedNodes
                .Where(node => node.Kind == OutlinerNodeKind.GroupSlice)
                .Select(node => node.Id));

        foreach (var groupId in groupIds)
        {
            // Slice ids missing from the model's GroupsById are skipped, so that slice adds
            // neither a group nor its members.
            if (!_documentModel.GroupsById.TryGetValue(groupId, out var group))
            {
                continue;
            }

            selection.Groups.Add(group);
            foreach (var memberId in group.MemberIds)
            {
                directObjectIds.Add(memberId);
            }
        }

        foreach (var objectId in directObjectIds)
        {
            var item = doc.Objects.FindId(objectId);
            // Missing, deleted and reference objects are dropped here, but their group has already
            // been added to selection.Groups.
            if (item != null && !item.IsDeleted && !item.IsReference)
            {
                selection.Objects.Add(item);
            }
        }

        var selectedLayers = selectedNodes
            .Where(node => node.Kind == OutlinerNodeKind.Layer)
            .Select(node => doc.Layers.FindId(node.Id))
            .Where(layer => layer != null && !layer.IsDeleted && !layer.IsReference)
            .Where(layer => layer.Index != doc.Layers.CurrentLayerIndex)
            .GroupBy(layer => layer.Id)
            .Select(group => group.First());

        // Layers with a higher GetLayerDepth are listed first, so a child comes before its parent
        // in selection.Layers.
        foreach (var layer in selectedLayers.OrderByDescending(layer => GetLayerDepth(doc, layer)))
        {
            selection.Layers.Add(layer);
        }

        return selection;
    }

    /// <summary>
    /// Runs the resolved deletion as one undo step with a full refresh queued. Objects are removed
    /// first, then groups, then layers. The group check depends on this order because it reads
    /// members after the object pass.
    /// </summary>
    private void DeleteSelectedItems()
    {
        var doc = GetEditableDocument();
        var targets = ResolveDeleteSelection(doc);
        if (doc == null || !targets.HasTargets)
        {
            return;
        }

        // Ids are captured before the edit and used afterwards to prune _selectedObjectIds.
        var objectIds = new HashSet<Guid>(targets.Objects.Select(item => item.Id));
        var changed = ModifyDocument(doc, OutlinerStrings.UndoDeleteSelectedItems, () =>
        {
            var deleted = false;
            foreach (var item in targets.Objects)
            {
                // Each delete result is ORed into deleted, so one success marks the undo step as
                // changed even if others fail.
                deleted |= doc.Objects.Delete(item, true, true);
            }

            foreach (var group in targets.Groups)
            {
                // A group is removed only when every member is now missing or deleted. A member
                // that survived, such as a reference object, keeps the group. A group with no
                // members passes, because All is true for an empty sequence.
                if (group.MemberIds.All(id =>
                {
                    var rhinoObject = doc.Objects.FindId(id);
                    return rhinoObject == null || rhinoObject.IsDeleted;
                }))
                {
                    deleted |= doc.Groups.Delete(group.Index);
                }
            }

            // DeleteLayersCore returns a count, and any non-zero count marks the step as changed.
            deleted |= DeleteLayersCore(doc, targets.Layers) > 0;
            return deleted;
        }, queueFullRefresh: true);

        // When nothing changed, the button and the cached selection are left as they were.
        if (!changed)
        {
            return;
        }

        if (_deleteButton != null)
        {
            _deleteButton.Enabled = false;
        }

        _selectedObjectIds.ExceptWith(objectIds);

        _selectedLayerIds.ExceptWith(targets.Layers.Select(layer => layer.Id));
        // The primary layer id is reset to Guid.Empty whenever its layer was among the delete
        // targets.
        if (targets.Layers.Any(layer => layer.Id == _primaryLayerId))
        {
            _primaryLayerId = Guid.Empty;
        }
    }

    private void DeleteContextLayers(RhinoDoc doc, IList<Guid> layerIds)
    {
        // Deepest layers come first, as in ResolveDeleteSelection, so a child layer is queued before
        // its parent. DeleteLayersCore skips the current, reference and deleted layers.
        var layers = layerIds
            .Select(id => doc.Layers.FindId(id))
            .Where(layer => layer != null)
            .OrderByDescending(layer => GetLayerDepth(doc, layer))
            .ToList();
        ModifyDocument(doc, OutlinerStrings.UndoDeleteLayers, () => DeleteLayersCore(doc, layers) > 0);
    }

    /// <summary>
    /// Keeps live, non-reference, non-current layers and deletes their indices in one Layers.Delete
    /// call. Distinct keeps the first occurrence of each index, so the caller's order is preserved.
    /// Returns the table's result, or 0 for a null document or an empty filtered list.
    /// </summary>
    private static int DeleteLayersCore(RhinoDoc? doc, IEnumerable<Rhino.DocObjects.Layer>? layers)
    {
        if (doc == null)
        {
            return 0;
        }

        var indices = (layers ?? Enumerable.Empty<Rhino.DocObjects.Layer>())
            .Where(layer => layer != null && !layer.IsDeleted && !layer.IsReference && layer.Index != doc.Layers.CurrentLayerIndex)
            .Select(layer => layer.Index)
            .Distinct()
            .ToList();
        return indices.Count == 0 ? 0 : doc.Layers.Delete(indices, false);
    }

    /// <summary>
    /// The add-layer button needs only an editable document. Add-sublayer needs exactly one
    /// editable selected layer, and delete needs at least one deletable node. Selection is gathered
    /// only when one of the two selection-dependent buttons exists.
    /// </summary>
    private void UpdateToolbarButtonState()
    {
        var doc = GetEditableDocument();
        var enabled = doc != null;
        var selectedNodes = enabled && (_addSublayerButton != null || _deleteButton != null)
            ? GetSelectedCanonicalNodes()
            : new List<OutlinerNodeReference>();
        if (_addLayerButton != null)
        {
            _addLayerButton.Enabled = enabled;
        }

        if (_addSublayerButton != null)
        {
            _addSublayerButton.Enabled = enabled && GetSelectedEditableLayers(doc, selectedNodes).Count == 1;
        }

        if (_deleteButton != null)
        {
            _deleteButton.Enabled = enabled && HasDeletableSelectedNode(doc, selectedNodes);
        }
    }

    /// <summary>
    /// Returns true at the first node that could yield a delete target. Objects are checked with
    /// IsEditableObject. A group slice counts when its model lists any member, even if no member is
    /// deletable. A layer counts only when it is live, not a reference and not current.
    /// </summary>
    private bool HasDeletableSelectedNode(RhinoDoc? doc, IEnumerable<OutlinerNodeReference>? selectedNodes)
    {
        if (doc == null || _documentModel == null)
        {
            return false;
        }

        foreach (var node in selectedNodes ?? Enumerable.Empty<OutlinerNodeReference>())
        {
            if (node.Kind == OutlinerNodeKind.Object && IsEditableObject(doc, node.Id))
            {
                return true;
            }

            if (node.Kind == OutlinerNodeKind.GroupSlice &&
                _documentModel.GroupsById.TryGetValue(node.Id, out var group) &&
                group.MemberIds.Count > 0)
            {
                return true;
            }

            if (node.Kind == OutlinerNodeKind.Layer)
            {
                var layer = doc.Layers.FindId(node.Id);
                if (layer != null && !layer.IsDeleted && !layer.IsReference && layer.Index != doc.Layers.CurrentLayerIndex)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Groups only when at least two distinct canonical, editable Object nodes remain; with fewer,
    /// it returns without creating an undo step. Groups.Add returning a non-negative index counts
    /// as success.
    /// </summary>
    private void GroupSelectedObjectNodes(RhinoDoc doc, IEnumerable<OutlinerNodeReference>? nodes)
    {
        var objectIds = (nodes ?? Enumerable.Empty<OutlinerNodeReference>())
            .Where(node => node != null && node.Kind == OutlinerNodeKind.Object && node.IsCanonical && IsEditableObject(doc, node.Id))
            .Select(node => node.Id)
            .Distinct()
            .ToList();
        if (objectIds.Count < 2)
        {
            return;
        }

        var name = GetUniqueDefaultGroupName(doc);
        ModifyDocument(doc, OutlinerStrings.UndoGroupSelectedObjects, () => doc.Groups.Add(name, objectIds) >= 0, queueFullRefresh: true);
    }

    /// <summary>
    /// Probes numbers from 1 upward until FindName misses. If the names for 1 and 2 exist, the name
    /// for 3 is returned.
    /// </summary>
    private static string GetUniqueDefaultGroupName(RhinoDoc doc)
    {
        var number = 1;
        while (true)
        {
            var candidate = OutlinerStrings.FormatDefaultGroupName(number);
            if (doc.Groups.FindName(candidate) == null)
            {
                return candidate;
            }

            number++;
        }
    }

    /// <summary>
    /// Builds a map from each member object to the indices of the chosen groups it belongs to, then
    /// removes all of them in one RemoveObjectsFromGroups call under the ungroup undo label. For
    /// example, object X in selected groups with indices 3 and 5 maps to [3, 5]. Unknown ids are
    /// dropped, and nothing happens when no known group is left.
    /// </summary>
    private void UngroupContextGroups(RhinoDoc? doc, IEnumerable<Guid>? groupIds)
    {
        if (doc == null || _documentModel == null)
        {
            return;
        }

        var groups = (groupIds ?? Enumerable.Empty<Guid>())
            .Distinct()
            .Select(id => _documentModel.GroupsById.TryGetValue(id, out var group) ? group : null)
            .Where(group => group != null)
            .Cast<OutlinerGroupModel>()
            .ToList();
        if (groups.Count == 0)
        {
            return;
        }

        var memberGroupIndices = new Dictionary<Guid, IList<int>>();
        foreach (var group in groups)
        {
            foreach (var objectId in group.MemberIds)
            {
                if (!memberGroupIndices.TryGetValue(objectId, out var groupIndices))
                {
                    groupIndices = new List<int>();
                    memberGroupIndices[objectId] = groupIndices;
                }

                // Prevents the same group index from being listed twice for one object.
                if (!groupIndices.Contains(group.Index))
                {
                    groupIndices.Add(group.Index);
                }
            }
        }

        RemoveObjectsFromGroups(doc, memberGroupIndices, OutlinerStrings.UndoUngroup);
    }

    /// <summary>
    /// Lock object kept beside the shared Random, since a System.Random instance is not safe for
    /// concurrent use.
    /// </summary>
    private static readonly object LayerColorRandomSync = new object();
    private static readonly Random LayerColorRandom = new Random();
    /// <summary>
    /// Fixed palette of twelve RGB colors.
    /// </summary>
    private static readonly System.Drawing.Color[] RandomLayerColors = new System.Drawing.Color[]
    {
        System.Drawing.Color.FromArgb(222, 172, 46),
        System.Drawing.Color.FromArgb(32, 157, 146),
        System.Drawing.Color.FromArgb(45, 132, 197),
        System.Drawing.Color.FromArgb(53, 154, 91),
        System.Drawing.Color.FromArgb(224, 126, 44),
        System.Drawing.Color.FromArgb(213, 84, 73),
        System.Drawing.Color.FromArgb(103, 116, 130),
        System.Drawing.Color.FromArgb(173, 79, 146),
        System.Drawing.Color.FromArgb(64, 103, 187),
        System.Drawing.Color.FromArgb(185, 74, 74),
        System.Drawing.Color.FromArgb(218, 167, 34),
        System.Drawing.Color.FromArgb(105, 117, 91)
    };

    /// <summary>
    /// Reads _documentModel into a local once, so the null check and the search use the same
    /// instance. It scans the Groups list by Id and returns null when there is no model or no
    /// match.
    /// </summary>
    private OutlinerGroupModel? FindGroupModel(Guid groupId)
    {
        var documentModel = _documentModel;
        if (documentModel == null)
        {
            return null;
        }

        return documentModel.Groups.FirstOrDefault(candidate => candidate.Id == groupId);
    }

    /// <summary>
    /// One node to rename, with its current name and display position.
    /// </summary>
    private sealed class BatchRenameTarget
    {
        public OutlinerNodeReference Node { get; set; } = null!;
        public string Name { get; set; } = null!;
        public int DisplayOrder { get; set; }
    }

    /// <summary>
    /// Pairs a rename target with the new name chosen for it.
    /// </summary>
    private sealed class BatchRenameChange
    {
        public BatchRenameTarget Target { get; set; } = null!;
        public string Name { get; set; } = null!;
    }

    /// <summary>
    /// The node under the pointer plus the node list a context menu acts on.
    /// </summary>
    private sealed class OutlinerContextTarget
    {
        public TreeGridItem? ClickedItem { get; set; }
        public OutlinerNodeReference? ClickedNode { get; set; }
        public IList<OutlinerNodeReference> Nodes { get; set; } = null!;
    }

    private sealed class OutlinerIsolationCommandRequest
    {
        public OutlinerIsolationCommandRequest(OutlinerIsolationMode mode, OutlinerIsolateRequest request)
        {
            Mode = mode;
            Request = request;
        }

        public OutlinerIsolationMode Mode { get; }
        public OutlinerIsolateRequest Request { get; }
    }

    /// <summary>
    /// Identifies a node being renamed by kind, id and owner id, so the same id under two owners
    /// gives two distinct targets.
    /// </summary>
    private sealed class NameEditTarget
    {
        private NameEditTarget(OutlinerNodeKind kind, Guid id, Guid ownerId)
        {
            Kind = kind;
            Id = id;
            OwnerId = ownerId;
        }

        public OutlinerNodeKind Kind { get; }
        public Guid Id { get; }
        public Guid OwnerId { get; }

        public static NameEditTarget? FromItem(TreeGridItem? item)
        {
            return FromNode(item?.Tag as OutlinerNodeReference);
        }

        public static NameEditTarget? FromNode(OutlinerNodeReference? node)
        {
            // Only Layer, Object and GroupSlice nodes can be renamed. Any other kind, a null node,
            // or an item without an OutlinerNodeReference tag yields null.
            if (node == null || node.Kind is not (OutlinerNodeKind.Layer or OutlinerNodeKind.Object or OutlinerNodeKind.GroupSlice))
            {
                return null;
            }

            return new NameEditTarget(node.Kind, node.Id, node.OwnerId);
        }
    }

    /// <summary>
    /// Kind, id and owner id of a node used as a reference point for filter navigation.
    /// </summary>
    private sealed class FilterNavigationAnchor
    {
        public FilterNavigationAnchor(OutlinerNodeKind kind, Guid id, Guid ownerId)
        {
            Kind = kind;
            Id = id;
            OwnerId = ownerId;
        }

        public OutlinerNodeKind Kind { get; }
        public Guid Id { get; }
        public Guid OwnerId { get; }
    }

    /// <summary>
    /// One object to copy: its source id, the destination layer index and its position in the copy
    /// order.
    /// </summary>
    private sealed class ObjectCopySpec
    {
        public Guid SourceId { get; set; }
        public int TargetLayerIndex { get; set; }
        public int Order { get; set; }
    }

    /// <summary>
    /// Value key for nodes touched during a state gesture. A null node maps to kind Object with
    /// empty ids, so all null nodes compare equal.
    /// </summary>
    private readonly struct StateGestureNodeKey : IEquatable<StateGestureNodeKey>
    {
        public StateGestureNodeKey(OutlinerNodeReference? node)
        {
            Kind = node?.Kind ?? OutlinerNodeKind.Object;
            Id = node?.Id ?? Guid.Empty;
            OwnerId = node?.OwnerId ?? Guid.Empty;
        }

        public OutlinerNodeKind Kind { get; }
        public Guid Id { get; }
        public Guid OwnerId { get; }

        public bool Equals(StateGestureNodeKey other)
        {
            return Kind == other.Kind && Id == other.Id && OwnerId == other.OwnerId;
        }

        public override bool Equals(object? obj)
        {
            return obj is StateGestureNodeKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 and XOR-ing mixes kind, id and owner id. The unchecked block lets
            // overflow wrap instead of throwing.
            unchecked
            {
                var hash = (int)Kind;
                hash = (hash * 397) ^ Id.GetHashCode();
                hash = (hash * 397) ^ OwnerId.GetHashCode();
                return hash;
            }
        }
    }

    /// <summary>
    /// State for one gesture. It holds the target state, the start point, the last painted Y, an
    /// undo record number, sets of visited node keys and processed object and group ids, and the
    /// accumulated change. LastPaintY starts at the start point's Y.
    /// </summary>
    private sealed class StateGestureSession
    {
        public StateGestureSession(RhinoDoc? document, StateGestureKind kind, GridColumn column, bool desiredState, Eto.Drawing.PointF startPoint, uint undoRecord)
        {
            Document = document;
            Kind = kind;
            Column = column;
            DesiredState = desiredState;
            StartPoint = startPoint;
            LastPaintY = startPoint.Y;
            UndoRecord = undoRecord;
            VisitedNodes = new HashSet<StateGestureNodeKey>();
            ProcessedObjectIds = new HashSet<Guid>();
            ProcessedGroupIds = new HashSet<Guid>();
            Change = new OutlinerStateChange();
        }

        public RhinoDoc? Document { get; }
        public StateGestureKind Kind { get; }
        public GridColumn Column { get; }
        public bool DesiredState { get; }
        public Eto.Drawing.PointF StartPoint { get; }
        public float LastPaintY { get; set; }
        public uint UndoRecord { get; }
        public ISet<StateGestureNodeKey> VisitedNodes { get; }
        public ISet<Guid> ProcessedObjectIds { get; }
        public ISet<Guid> ProcessedGroupIds { get; }
        public OutlinerStateChange Change { get; }
        public bool Changed { get; set; }
    }

    /// <summary>
    /// Delete targets from ResolveDeleteSelection, with Layers already ordered deepest first.
    /// HasTargets is true when any of the three lists is non-empty.
    /// </summary>
    private sealed class DeleteSelection
    {
        public IList<Rhino.DocObjects.Layer> Layers { get; } = new List<Rhino.DocObjects.Layer>();
        public IList<OutlinerGroupModel> Groups { get; } = new List<OutlinerGroupModel>();
        public IList<RhinoObject> Objects { get; } = new List<RhinoObject>();
        public bool HasTargets => Layers.Count > 0 || Groups.Count > 0 || Objects.Count > 0;
    }
}
