/*
 * Carries out the outliner's layer commands and the small popups its toolbar uses. Document edits
 * run as lambdas passed to ModifyDocument or ModifyStateDocument with an undo description, and
 * each lambda reports whether anything changed. An object's place within its layer is stored in
 * its attributes through ObjectOrderStore. ApplyObjectLayerOrders writes both the layer and that
 * position from an ordered id list, and the move, copy, duplicate and new-sublayer commands all
 * use it. Every object copy goes through DuplicateObjectSet, which also names the copies and
 * rebuilds their groups. Callers run PrepareChoicePopup before ShowChoicePopup, so that a second
 * click on the same anchor closes the popup instead of reopening it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObjectManager.Outliner;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.UI;

namespace ObjectManager;

public sealed partial class ObjectOutlinerPanel
{
    /// <summary>
    /// Applies update to each live, non-reference target layer and commits it with Layers.Modify.
    /// Returns true when at least one commit reports a change, and returns false without touching
    /// the document when no usable ids remain.
    /// </summary>
    bool ModifyLayers(
        RhinoDoc doc,
        IEnumerable<Guid> layerIds,
        string undoDescription,
        Action<Layer> update)
    {
        // A null sequence counts as empty, Guid.Empty ids are dropped and duplicates are removed,
        // so each layer is updated once; for example {A, Empty, A, B} becomes {A, B}.
        var targetLayerIds = (layerIds ?? Enumerable.Empty<Guid>())
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToList();
        if (targetLayerIds.Count == 0)
            return false;

        return ModifyStateDocument(doc, undoDescription, new OutlinerStateChange().AddLayerProperties(targetLayerIds), () =>
        {
            var modified = false;
            foreach (var layerId in targetLayerIds)
            {
                var layer = doc.Layers.FindId(layerId);
                // Reference layers come from linked content and are skipped along with missing or
                // deleted ones.
                if (layer == null || layer.IsDeleted || layer.IsReference)
                    continue;

                update(layer);
                // The |= keeps the result true once any layer has changed, even if a later commit
                // fails.
                modified |= doc.Layers.Modify(layer, layer.Id, true);
            }
            return modified;
        });
    }

    /// <summary>
    /// Returns before any edit when the target layer is not found, is a reference layer, or no
    /// editable objects are selected.
    /// </summary>
    void MoveSelectedObjectsToLayer(RhinoDoc doc, Guid targetLayerId)
    {
        var targetLayer = doc?.Layers.FindId(targetLayerId);
        var sourceIds = GetEditableSelectedObjectIds(doc);
        if (targetLayer == null || targetLayer.IsReference || sourceIds.Count == 0)
            return;

        ModifyDocument(doc, OutlinerStrings.UndoChangeObjectLayer, () =>
        {
            // Moved objects are appended after the objects already on the target layer; selected
            // objects that are already there keep their place.
            var finalOrder = GetOrderedObjectIds(doc, targetLayer.Index);
            // ToList takes a snapshot of the Except result first, because Except reads finalOrder
            // lazily and adding to that list while it is being enumerated would throw. For
            // example, a target holding [A, B] with selection [B, C] gives [A, B, C].
            finalOrder.AddRange(sourceIds.Except(finalOrder).ToList());
            return ApplyObjectLayerOrders(doc, new Dictionary<int, List<Guid>>
            {
                [targetLayer.Index] = finalOrder
            });
        });
    }

    void CopySelectedObjectsToLayer(RhinoDoc doc, Guid targetLayerId)
    {
        var targetLayer = doc?.Layers.FindId(targetLayerId);
        var sourceIds = GetEditableSelectedObjectIds(doc);
        if (targetLayer == null || targetLayer.IsReference || sourceIds.Count == 0)
            return;

        var copiedIds = new List<Guid>();
        ModifyDocument(doc, OutlinerStrings.UndoCopyObjectsToLayer, () =>
        {
            var finalOrder = GetOrderedObjectIds(doc, targetLayer.Index);
            // Copies are numbered after the existing objects; with 3 objects already on the target
            // and 2 selected, they get orders 3 and 4. The sequence is lazy and is evaluated
            // inside DuplicateObjectSet.
            var nextOrder = finalOrder.Count;
            var specs = sourceIds.Select((sourceId, offset) => new ObjectCopySpec
            {
                SourceId = sourceId,
                TargetLayerIndex = targetLayer.Index,
                Order = nextOrder + offset
            });

            copiedIds.AddRange(DuplicateObjectSet(doc, specs));
            // Returning false when nothing was copied leaves the selection unchanged.
            if (copiedIds.Count == 0)
                return false;

            // ApplyObjectLayerOrders renumbers the whole list, which closes any gaps left by
            // sources that could not be copied.
            finalOrder.AddRange(copiedIds);
            ApplyObjectLayerOrders(doc, new Dictionary<int, List<Guid>>
            {
                [targetLayer.Index] = finalOrder
            });
            // The selection moves to the new copies, so a follow-up command works on them.
            RestoreObjectSelection(doc, copiedIds);
            return true;
        });
    }

    /// <summary>
    /// Each key is a layer index, and each id takes its list position as its stored order on that
    /// layer. Objects already on the layer with the same stored order are left alone, so an
    /// unchanged list costs no edits. Missing or reference objects are skipped but still use up
    /// their position, which leaves a gap. Returns true if any attribute change succeeded.
    /// </summary>
    static bool ApplyObjectLayerOrders(RhinoDoc doc, IDictionary<int, List<Guid>> desiredByLayer)
    {
        var modified = false;
        foreach (var pair in desiredByLayer)
        {
            for (var index = 0; index < pair.Value.Count; index++)
            {
                var rhinoObject = doc.Objects.FindId(pair.Value[index]);
                if (rhinoObject == null || rhinoObject.IsReference)
                    continue;

                var hasOrder = ObjectOrderStore.TryGetOrder(rhinoObject.Attributes, out var currentOrder);
                if (rhinoObject.Attributes.LayerIndex == pair.Key && hasOrder && currentOrder == index)
                    continue;

                // The edit is made on a duplicate of the attributes and committed through
                // ModifyAttributes.
                var attributes = rhinoObject.Attributes.Duplicate();
                attributes.LayerIndex = pair.Key;
                ObjectOrderStore.SetOrder(attributes, index);
                modified |= doc.Objects.ModifyAttributes(rhinoObject.Id, attributes, true);
            }
        }
        return modified;
    }

    void RestoreObjectSelection(RhinoDoc doc, IEnumerable<Guid> objectIds)
    {
        ApplyDocumentSelection(doc, objectIds);
    }

    /// <summary>
    /// Copies the chosen layers in sorted order and records each source id against its copy's id.
    /// When includeObjects is set, the objects are copied into the new layers afterwards.
    /// </summary>
    void DuplicateContextLayers(RhinoDoc doc, IList<Guid> layerIds, bool includeObjects)
    {
        // Each layer is copied with its sublayers; a layer inside another chosen layer's tree is
        // copied once, as part of that tree.
        var sourceLayers = GetSortedActiveLayers(doc)
            .Where(layer => layerIds.Any(layerId => IsLayerDescendantOf(doc, layer.Id, layerId)))
            .ToList();
        var copiedLayerBySourceId = new Dictionary<Guid, Guid>();
        ModifyDocument(doc, includeObjects ? OutlinerStrings.UndoDuplicateLayersAndObjects : OutlinerStrings.UndoDuplicateLayers, () =>
        {
            // Sorted order puts a parent before its sublayers, so a sublayer's copy goes under the
            // parent's copy; a chosen layer's copy goes beside it, under the same parent.
            foreach (var source in sourceLayers)
            {
                // Example: chosen layer P sits under R and has a child C. P's parent R is not in
                // the map, so P's copy goes under R. C's parent P is in the map, so C's copy goes
                // under P's copy.
                var parentId = copiedLayerBySourceId.TryGetValue(source.ParentLayerId, out var parentCopyId)
                    ? parentCopyId
                    : source.ParentLayerId;
                var index = doc.Layers.Add(CreateLayerCopy(doc, source, parentId));
                // A failed Add is not recorded. The sublayers of that layer then miss the map
                // lookup and are copied under the original layer instead.
                if (index >= 0)
                    copiedLayerBySourceId[source.Id] = doc.Layers[index].Id;
            }

            if (includeObjects)
                DuplicateObjectsForLayerCopies(doc, sourceLayers, copiedLayerBySourceId);
            // The result depends only on whether any layer was copied; failures while copying
            // objects do not change it.
            return copiedLayerBySourceId.Count > 0;
        });
    }

    /// <summary>
    /// Builds a layer that is not yet in the document. CopyAttributesFrom supplies most properties,
    /// and then the parent and name are replaced. Visibility, locking, persistent and per-viewport
    /// settings, the section style and user strings are each copied explicitly.
    /// </summary>
    static Layer CreateLayerCopy(RhinoDoc doc, Layer source, Guid parentId)
    {
        var copy = new Layer();
        copy.CopyAttributesFrom(source);
        copy.ParentLayerId = parentId;
        copy.Name = GetDuplicateLayerName(doc, parentId, source.Name);
        copy.IsVisible = source.IsVisible;
        copy.IsLocked = source.IsLocked;
        copy.SetPersistentVisibility(source.PersistentVisibility);
        copy.SetPersistentLocking(source.GetPersistentLocking());
        copy.PerViewportIsVisibleInNewDetails = source.PerViewportIsVisibleInNewDetails;
        copy.ModelIsVisible = source.ModelIsVisible;

        var sectionStyle = source.GetCustomSectionStyle();
        // A new SectionStyle is built from the source so the copy does not share the source's
        // style instance.
        if (sectionStyle != null)
            copy.SetCustomSectionStyle(new SectionStyle(sectionStyle));

        var userStrings = source.GetUserStrings();
        if (userStrings != null)
        {
            foreach (var key in userStrings.AllKeys)
            {
                // Entries with a null or empty key are skipped.
                if (!string.IsNullOrEmpty(key))
                    copy.SetUserString(key, userStrings[key]);
            }
        }

        return copy;
    }

    /// <summary>
    /// The source name is kept when no layer under the target parent already has it (compared
    /// case-insensitively). That is why sublayers placed under a fresh parent copy keep their
    /// names. Otherwise a copy suffix is added to the name's series base and then made unique.
    /// </summary>
    static string GetDuplicateLayerName(RhinoDoc doc, Guid parentId, string sourceName)
    {
        var siblingExists = GetSortedActiveLayers(doc)
            .Any(layer => layer.ParentLayerId == parentId &&
                          string.Equals(layer.Name, sourceName, StringComparison.OrdinalIgnoreCase));
        if (!siblingExists)
            return sourceName;

        return GetUniqueSiblingLayerName(doc, parentId, OutlinerStrings.AppendCopySuffix(ObjectNamingService.GetCopySeriesBase(sourceName)));
    }

    /// <summary>
    /// Returns the requested name if no sibling under parentId uses it; otherwise tries ".001",
    /// ".002" and so on. For example, if "X" and "X.001" are taken, "X.002" is returned. Past 999
    /// the number just grows to four digits.
    /// </summary>
    static string GetUniqueSiblingLayerName(RhinoDoc doc, Guid parentId, string requestedName)
    {
        var names = new HashSet<string>(GetSortedActiveLayers(doc)
            .Where(layer => layer.ParentLayerId == parentId)
            .Select(layer => layer.Name), StringComparer.OrdinalIgnoreCase);
        if (!names.Contains(requestedName))
            return requestedName;

        var index = 1;
        string candidate;
        do
        {
            candidate = $"{requestedName}.{index:000}";
            index++;
        } while (names.Contains(candidate));

        return candidate;
    }

    /// <summary>
    /// Builds one spec list for every copied layer. Each copy keeps the source layer's stored
    /// order, starting from 0. Sources whose copy is missing are skipped. Because all specs go
    /// through a single call, a group that spans several source layers becomes one group of copies.
    /// </summary>
    static void DuplicateObjectsForLayerCopies(
        RhinoDoc doc,
        IEnumerable<Layer> sourceLayers,
        IDictionary<Guid, Guid> copiedLayerBySourceId)
    {
        var specs = new List<ObjectCopySpec>();
        foreach (var source in sourceLayers)
        {
            if (!copiedLayerBySourceId.TryGetValue(source.Id, out var copyId))
                continue;

            var copy = doc.Layers.FindId(copyId);
            if (copy == null)
                continue;

            var ids = GetOrderedObjectIds(doc, source.Index);
            for (var index = 0; index < ids.Count; index++)
            {
                specs.Add(new ObjectCopySpec
                {
                    SourceId = ids[index],
                    TargetLayerIndex = copy.Index,
                    Order = index
                });
            }
        }

        DuplicateObjectSet(doc, specs);
    }

    /// <summary>
    /// Duplicates each live, non-reference source, moves the copy to the target layer and order,
    /// and names it. It then creates one new group for each source group that had copies. Returns
    /// the kept copy ids in spec order.
    /// </summary>
    static List<Guid> DuplicateObjectSet(RhinoDoc doc, IEnumerable<ObjectCopySpec> specs)
    {
        var copiedIds = new List<Guid>();
        var copiedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        GenericObjectNameAllocator genericNameAllocator = null;
        var copiesByGroupIndex = new Dictionary<int, List<Guid>>();
        var groupNames = new Dictionary<int, string>();
        var namedGroupFlags = new Dictionary<int, bool>();

        foreach (var spec in specs)
        {
            var rhinoObject = doc.Objects.FindId(spec.SourceId);
            if (rhinoObject == null || rhinoObject.IsDeleted || rhinoObject.IsReference)
                continue;

            // Group details are read once per group, from the source group, and reused for every
            // later member.
            var sourceGroups = rhinoObject.Attributes.GetGroupList() ?? new int[0];
            foreach (var groupIndex in sourceGroups)
            {
                if (groupNames.ContainsKey(groupIndex))
                    continue;

                var sourceGroup = doc.Groups.FindIndex(groupIndex);
                var groupName = doc.Groups.GroupName(groupIndex);
                // Whether the source group had a native name decides whether the new group is
                // added with a name or without one.
                namedGroupFlags[groupIndex] = !string.IsNullOrWhiteSpace(groupName);
                groupNames[groupIndex] = ObjectNamingService.ResolveGroupDisplayName(
                    doc,
                    sourceGroup,
                    OutlinerStrings.FormatDefaultGroupName(groupIndex + 1));
            }

            var copyId = doc.Objects.Duplicate(rhinoObject);
            if (copyId == Guid.Empty)
                continue;

            var copy = doc.Objects.FindId(copyId);
            if (copy == null)
                continue;

            var attributes = copy.Attributes.Duplicate();
            // Copies leave every source group so they do not join the originals; they are grouped
            // again below.
            attributes.RemoveFromAllGroups();
            attributes.LayerIndex = spec.TargetLayerIndex;
            ObjectOrderStore.SetOrder(attributes, spec.Order);
            // If the copy cannot be moved, it is deleted so no stray duplicate stays on the
            // source's layer.
            if (!doc.Objects.ModifyAttributes(copyId, attributes, true))
            {
                doc.Objects.Delete(copyId, true);
                continue;
            }

            var usesGenericCopyNaming = ObjectNamingService.UsesGenericCopyNaming(rhinoObject);
            var sourceBase = usesGenericCopyNaming
                ? ObjectNamingService.GetGenericNameBase(doc, rhinoObject)
                : ObjectNamingService.GetCopySourceBase(doc, rhinoObject);
            // The generic-name allocator is created lazily on the first generic-named object and
            // reused after that. copiedNames collects the names applied in this call, so later
            // copies in the same batch avoid them.
            var name = usesGenericCopyNaming
                ? (genericNameAllocator ??= ObjectNamingService.CreateGenericNameAllocator(doc, new[] { copyId }, copiedNames)).Next(sourceBase)
                : ObjectNamingService.NextCopyName(doc, sourceBase, copyId, copiedNames);
            var inheritableRoot = string.Empty;
            if (!usesGenericCopyNaming)
                ObjectNamingService.TryGetInheritableRoot(rhinoObject, out inheritableRoot);
            // A name is recorded only when it was actually applied. The copy id is kept either
            // way.
            if (ObjectNamingService.TryApplyManagedName(doc, copyId, name,
                    "Copy", 0, usesGenericCopyNaming ? "GenericShape" : string.Empty, false, true, inheritableRoot))
                copiedNames.Add(name);

            copiedIds.Add(copyId);
            foreach (var groupIndex in sourceGroups)
            {
                if (!copiesByGroupIndex.TryGetValue(groupIndex, out var ids))
                {
                    ids = new List<Guid>();
                    copiesByGroupIndex[groupIndex] = ids;
                }
                ids.Add(copyId);
            }
        }

        // Example: if source group 4 held A and B and both were copied, the two copies form one
        // new group. A group whose display name is blank falls back to the default name for index
        // 5.
        foreach (var pair in copiesByGroupIndex)
        {
            if (pair.Value.Count == 0)
                continue;

            var sourceName = groupNames.TryGetValue(pair.Key, out var name) ? name : string.Empty;
            if (string.IsNullOrWhiteSpace(sourceName))
                sourceName = OutlinerStrings.FormatDefaultGroupName(pair.Key + 1);
            var groupName = GetUniqueGroupCopyName(doc, sourceName);
            var wasNamed = namedGroupFlags.TryGetValue(pair.Key, out var named) && named;
            // A named source group gets a named native group. An unnamed one gets an unnamed
            // native group, and its name is stored only as a managed alias in the name store.
            var groupIndex = wasNamed
                ? doc.Groups.Add(groupName, pair.Value)
                : doc.Groups.Add(pair.Value);
            var createdGroup = groupIndex >= 0 ? doc.Groups.FindIndex(groupIndex) : null;
            if (createdGroup != null && !createdGroup.IsDeleted)
            {
                ObjectManagerPlugin.Instance?.NameStore?.SetGroup(
                    doc,
                    createdGroup.Id,
                    groupName,
                    wasNamed ? OutlinerNameOwnership.UserDerivedNative : OutlinerNameOwnership.ManagedAlias,
                    "Copy",
                    0,
                    string.Empty,
                    wasNamed ? sourceName : string.Empty);
            }
        }

        return copiedIds;
    }

    /// <summary>
    /// Tries numbered copy names starting at 1 and returns the first one that is neither a native
    /// group name nor one of the effective group names. Both sets are finite, so the open loop
    /// ends.
    /// </summary>
    static string GetUniqueGroupCopyName(RhinoDoc doc, string sourceName)
    {
        var baseName = ObjectNamingService.GetCopySeriesBase(sourceName);
        var planned = ObjectNamingService.GetEffectiveGroupNames(doc);
        for (var index = 1;; index++)
        {
            var candidate = OutlinerStrings.FormatNumberedCopyName(baseName, index);
            if (doc.Groups.FindName(candidate) == null && !planned.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// The user picks the source layer in a dialog that starts at the current layer; cancelling
    /// does nothing. Each target takes the source's attributes but keeps its own name and parent.
    /// </summary>
    void MatchLayerProperties(RhinoDoc doc, IEnumerable<Guid> targetLayerIds)
    {
        var sourceLayerIndex = doc.Layers.CurrentLayerIndex;
        var includeSublayers = false;
        if (!Dialogs.ShowSelectLayerDialog(ref sourceLayerIndex, OutlinerStrings.SelectLayerToMatch, false, false, ref includeSublayers))
            return;

        var source = sourceLayerIndex >= 0 && sourceLayerIndex < doc.Layers.Count
            ? doc.Layers[sourceLayerIndex]
            : null;
        if (source == null || source.IsDeleted)
            return;

        ModifyDocument(doc, OutlinerStrings.UndoMatchLayerProperties, () =>
        {
            var modified = false;
            foreach (var layerId in targetLayerIds.Distinct())
            {
                var target = doc.Layers.FindId(layerId);
                if (target == null || target.IsDeleted || target.IsReference)
                    continue;

                var name = target.Name;
                var parentId = target.ParentLayerId;
                // Captured before the copy. The current layer is then forced visible and unlocked
                // so it is never left hidden or locked.
                var isCurrent = target.Index == doc.Layers.CurrentLayerIndex;
                target.CopyAttributesFrom(source);
                target.Name = name;
                target.ParentLayerId = parentId;
                if (isCurrent)
                {
                    target.IsVisible = true;
                    target.IsLocked = false;
                }

                // The section style is set or removed so it always matches the source, even when
                // the source has none.
                var sectionStyle = source.GetCustomSectionStyle();
                if (sectionStyle == null)
                    target.RemoveCustomSectionStyle();
                else
                    target.SetCustomSectionStyle(new SectionStyle(sectionStyle));

                modified |= doc.Layers.Modify(target, layerId, true);
            }
            return modified;
        }, true);
    }

    /// <summary>
    /// Only layers known to the document model count. The chosen layers are first marked expanded
    /// so their contents show. The planner's layers, group slices and history objects then take the
    /// requested state, and a chosen layer that also appears in the plan ends with that state. The
    /// workspace state is captured before the projection is rebuilt.
    /// </summary>
    void SetLayerContentsExpanded(IEnumerable<Guid> layerIds, bool expanded)
    {
        if (_documentModel == null || _snapshot == null)
            return;

        var layerIdSet = new HashSet<Guid>((layerIds ?? Enumerable.Empty<Guid>())
            .Where(_documentModel.LayersById.ContainsKey));
        if (layerIdSet.Count == 0)
            return;

        var plan = OutlinerLayerExpansionPlanner.Create(
            _documentModel,
            layerIdSet,
            _snapshot.GroupSliceItems.Keys,
            GetKnownExpandableObjectIds());

        foreach (var layerId in layerIdSet)
            _layerExpansionState[layerId] = true;
        foreach (var layerId in plan.LayerIds)
            _layerExpansionState[layerId] = expanded;
        foreach (var groupSlice in plan.GroupSlices)
            SetGroupExpansionState(groupSlice, expanded);
        foreach (var historyObjectId in plan.HistoryObjectIds)
            _historyExpansionState[historyObjectId] = expanded;

        CaptureWorkspaceState();
        RefreshProjection(null);
    }

    void ShowMoveToNewSublayer(
        RhinoDoc doc,
        OutlinerNodeReference clickedNode,
        IEnumerable<OutlinerNodeReference> nodes)
    {
        if (doc == null || clickedNode == null)
            return;

        // The clicked object decides the parent layer; all selected editable objects move, not
        // just the clicked one.
        var rhinoObject = doc.Objects.FindId(clickedNode.Id);
        if (rhinoObject == null || rhinoObject.IsDeleted || rhinoObject.IsReference)
            return;

        var parentLayer = doc.Layers[rhinoObject.Attributes.LayerIndex];
        if (parentLayer == null || parentLayer.IsDeleted || parentLayer.IsReference)
            return;

        var movingIds = GetObjectIdsInVisibleOrder(doc, nodes);
        if (movingIds.Count == 0)
            return;

        MoveObjectsToNewSublayer(doc, parentLayer, movingIds);
    }

    /// <summary>
    /// Returns the requested object ids in the order their rows appear. Remove inside the filter
    /// both tests membership and stops an id from appearing twice. Requested ids with no visible
    /// row are appended at the end, sorted by Guid so their order is stable.
    /// </summary>
    IList<Guid> GetObjectIdsInVisibleOrder(RhinoDoc doc, IEnumerable<OutlinerNodeReference> nodes)
    {
        if (doc == null)
            return new List<Guid>();

        var requested = new HashSet<Guid>((nodes ?? Enumerable.Empty<OutlinerNodeReference>())
            .Where(node => node != null && node.Kind == OutlinerNodeKind.Object &&
                           node.IsCanonical && IsEditableObject(doc, node.Id))
            .Select(node => node.Id));
        var orderedIds = _visibleRows
            .Select(item => item.Tag as OutlinerNodeReference)
            .Where(node => node != null && node.Kind == OutlinerNodeKind.Object && requested.Remove(node.Id))
            .Select(node => node.Id)
            .ToList();
        orderedIds.AddRange(requested.OrderBy(id => id));
        return orderedIds;
    }

    /// <summary>
    /// Clears the search before creating the layer. It stops if the edit reports no change or no
    /// layer was created. Otherwise it prepares the new layer, reveals it temporarily, captures the
    /// workspace state and queues a tree refresh.
    /// </summary>
    void MoveObjectsToNewSublayer(RhinoDoc doc, Layer parentLayer, IList<Guid> movingIds)
    {
        if (doc == null || parentLayer == null || movingIds == null || movingIds.Count == 0)
            return;

        var createdLayerId = Guid.Empty;
        var createdLayerIndex = -1;

        ClearSearchForLayerCreation();
        if (!ModifyDocument(doc, OutlinerStrings.UndoMoveToNewSublayer, () =>
        {
            // The new sublayer copies the parent's properties under the parent, with a
            // sibling-unique name, and is added to the document. The objects move to it in the
            // order they are shown.
            createdLayerIndex = doc.Layers.Add(CreateLayerCopy(doc, parentLayer, parentLayer.Id));
            if (createdLayerIndex < 0)
                return false;
            // The id is read inside the edit so the code after it can tell whether creation
            // succeeded.
            createdLayerId = doc.Layers[createdLayerIndex].Id;
            return ApplyObjectLayerOrders(doc, new Dictionary<int, List<Guid>>
            {
                [createdLayerIndex] = movingIds.ToList()
            });
        }, false) || createdLayerId == Guid.Empty)
            return;

        PrepareNewLayer(doc, createdLayerIndex, parentLayer.Id);
        _viewState.TemporarilyRevealedLayerIds.Add(createdLayerId);
        CaptureWorkspaceState();
        QueueTreeRefresh();
    }

    /// <summary>
    /// Closes the content filter popup and any open choice popup. Returns false when the click was
    /// on the same anchor, which toggles the popup closed, or when the panel is closing; the caller
    /// shows a popup only on true.
    /// </summary>
    bool PrepareChoicePopup(Control anchor)
    {
        CloseContentFilterPopup();
        if (_choicePopup == null)
            return !_isClosing;

        var toggledSameAnchor = ReferenceEquals(_choicePopupAnchor, anchor);
        CloseChoicePopup();
        return !toggledSameAnchor && !_isClosing;
    }

    void ShowChoicePopup(
        Control anchor,
        int width,
        Control content,
        IEnumerable<Control> focusControls)
    {
        if (anchor == null || content == null || _isClosing)
            return;

        var framedContent = CreatePopupFrame(content);
        // The height is measured at the given width with a 1000-pixel height limit, rounded up and
        // kept at least 1.
        var size = framedContent.GetPreferredSize(new SizeF(width, 1000));
        var popup = new Form
        {
            ClientSize = new Size(width, Math.Max(1, (int)Math.Ceiling(size.Height))),
            Owner = anchor.ParentWindow,
            Resizable = false,
            Topmost = false,
            WindowStyle = WindowStyle.None,
            Content = framedContent
        };

        _choicePopup = popup;
        _choicePopupAnchor = anchor;
        // Focus controls are stored without nulls or duplicates.
        _choicePopupFocusControls = (focusControls ?? Enumerable.Empty<Control>()).Where(control => control != null).Distinct().ToList();
        popup.KeyDown += (_, e) =>
        {
            if (e.Key != Keys.Escape)
                return;
            e.Handled = true;
            CloseChoicePopup();
        };
        popup.LostFocus += (_, __) =>
        {
            // The check is deferred so focus has settled before it runs. ReferenceEquals stops a
            // stale handler from closing a newer popup.
            Application.Instance.AsyncInvoke(() =>
            {
                if (ReferenceEquals(_choicePopup, popup) && !ChoicePopupHasFocus())
                    CloseChoicePopup();
            });
        };
        // Closing clears the fields that belong to this popup.
        popup.Closed += (_, __) => ClearChoicePopup(popup);
        PositionPopup(popup, anchor);
        popup.Show();
        popup.Focus();
    }

    static Control CreatePopupFrame(Control content)
    {
        // The outer panel's 1-pixel padding in the control colour acts as a border around the
        // inner content panel.
        return new Panel
        {
            BackgroundColor = SystemColors.Control,
            Padding = new Padding(1),
            Content = new Panel
            {
                BackgroundColor = SystemColors.ControlBackground,
                Padding = new Padding(10, 8),
                Content = content
            }
        };
    }

    static Label CreatePopupHeading(string text)
    {
        return new Label
        {
            Text = text,
            Font = SystemFonts.Bold(9),
            TextAlignment = TextAlignment.Right
        };
    }

    static Panel CreatePopupSeparator()
    {
        return new Panel
        {
            BackgroundColor = SystemColors.Control,
            Height = 1
        };
    }

    /// <summary>
    /// Places the popup right-aligned to the anchor, 2 pixels below it, moves it above the anchor
    /// if it would overflow the bottom, and clamps it to the working area. Example: with the
    /// anchor's bottom-right at (800, 300), a 200×150 popup and a 1920×1040 area, it lands at (600,
    /// 302).
    /// </summary>
    static void PositionPopup(Form popup, Control anchor)
    {
        if (popup == null || anchor == null)
            return;

        var topLeft = anchor.PointToScreen(new PointF(0, 0));
        var bottomRight = anchor.PointToScreen(new PointF(anchor.Width, anchor.Height));
        var screen = Screen.FromPoint(bottomRight) ?? Screen.PrimaryScreen;
        var bounds = screen.WorkingArea;
        var width = popup.ClientSize.Width;
        var height = popup.ClientSize.Height;
        var x = Math.Max(bounds.Left, Math.Min(bottomRight.X - width, bounds.Right - width));
        var y = bottomRight.Y + 2;
        if (y + height > bounds.Bottom)
            y = topLeft.Y - height - 2;
        y = Math.Max(bounds.Top, Math.Min(y, bounds.Bottom - height));
        popup.Location = new Point((int)Math.Round(x), (int)Math.Round(y));
    }
}
