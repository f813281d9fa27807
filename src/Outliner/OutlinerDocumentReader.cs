/*
 * Builds the outliner's snapshot of a Rhino document. It covers layers with visibility and lock
 * resolved through their parent chain, top-level objects with display names, groups with member
 * lists, and the block definitions those objects reference. Read and ReadLayers run the same
 * stages in a fixed order: layers, object enumeration, object presentation, groups, then block
 * definitions. Object entries need the layer lookup and states from the first stage, and group
 * entries write GroupIds back onto the object models. TryReadLayerObjects and TryReadGroups
 * rebuild only dirty layers or groups against an existing model, returning a short failure code
 * instead of a model when the document no longer matches it. Unnamed objects get "Base.001"-style
 * names, recorded in a caller-owned dictionary that later reads reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Outliner;

/// <summary>
/// Stateless apart from the favorite key constant; every method works only on the document and
/// collections passed in, plus the plugin-wide name and favorite stores.
/// </summary>
internal static class OutlinerDocumentReader
{
    /// <summary>
    /// User-text key under which favorite state is stored on both objects and layers; its value is
    /// interpreted by FavoriteCodec.Read.
    /// </summary>
    private const string FavoriteUserTextKey = "ba8474ea-4eb6-43e4-adcd-8f685386c163:favorite";

    /// <summary>
    /// Full read in which every top-level object is loaded and every layer is marked loaded,
    /// because no loaded-index set reaches CreateLayerEntries. The provisionalNames dictionary is
    /// updated in place so names generated here are offered again on the next read.
    /// </summary>
    public static OutlinerDocumentModel Read(
        RhinoDoc doc,
        IDictionary<Guid, string> provisionalNames,
        OutlinerRefreshMetrics? metrics = null)
    {
        // These locals are filled inside the Layers-stage lambda, which is why the later stages
        // dereference them with the null-forgiving operator.
        List<Layer>? layers = null;
        IDictionary<int, Layer>? layersByIndex = null;
        IDictionary<Guid, LayerState>? layerStates = null;
        List<OutlinerLayerModel>? layerModels = null;

        Measure(metrics, OutlinerRefreshStage.Layers, () =>
        {
            layers = GetActiveLayers(doc);
            // Only used to resolve parent layers while building states; object entries look layers
            // up by index instead.
            var layersById = layers.ToDictionary(layer => layer.Id);
            layersByIndex = layers.ToDictionary(layer => layer.Index);
            layerStates = CreateLayerStates(layers, layersById);
            layerModels = CreateLayerEntries(doc, layers, layerStates);
        });

        // Objects come back ordered by runtime serial number, and the naming stage numbers unnamed
        // objects in that order.
        var objects = Measure(
            metrics,
            OutlinerRefreshStage.ObjectEnumeration,
            () => GetTopLevelObjects(doc));

        var objectModels = Measure(
            metrics,
            OutlinerRefreshStage.ObjectPresentation,
            () => CreateObjectEntries(
                doc,
                objects,
                provisionalNames,
                layersByIndex!,
                layerStates!));

        // Must run after object presentation because it assigns GroupIds onto the object models
        // just created.
        var groupModels = Measure(
            metrics,
            OutlinerRefreshStage.Groups,
            () => CreateGroupEntries(doc, objects, objectModels));

        // Runs outside any measured stage, so its time is not attributed to a refresh stage.
        var blockDefinitions = ReadBlockDefinitions(doc, objectModels);

        // The History stage only times the creation of an empty map, so the returned model carries
        // no history entries.
        var historyByObjectId = Measure(
            metrics,
            OutlinerRefreshStage.History,
            () => new Dictionary<Guid, OutlinerHistoryModel>());

        return new OutlinerDocumentModel(
            layerModels!,
            objectModels,
            groupModels,
            historyByObjectId,
            blockDefinitions);
    }

    /// <summary>
    /// Passes an empty loaded set, so every layer has ObjectsLoaded false, no objects are
    /// enumerated, and the groups and block definitions come back empty too.
    /// </summary>
    public static OutlinerDocumentModel ReadLayersOnly(RhinoDoc doc)
    {
        return ReadLayers(doc, provisionalNames: null, loadedLayerIndices: new HashSet<int>());
    }

    /// <summary>
    /// States are built for all active layers, not just the requested one, because a layer's
    /// inherited hidden and locked flags depend on its ancestors. Returns null for a null document,
    /// a negative index, or an index that is deleted or absent from the layer table.
    /// </summary>
    internal static OutlinerLayerModel? ReadLayer(RhinoDoc doc, int layerIndex)
    {
        if (doc == null || layerIndex < 0)
            return null;

        var activeLayers = GetActiveLayers(doc);
        var layersById = activeLayers.ToDictionary(layer => layer.Id);
        var layerStates = CreateLayerStates(activeLayers, layersById);

        return CreateLayerEntries(doc, activeLayers, layerStates)
            .FirstOrDefault(layer => layer.Index == layerIndex);
    }

    /// <summary>
    /// Partial read: objects are enumerated only from loadedLayerIndices, and each layer's
    /// ObjectsLoaded tells the tree whether its children are present.
    /// </summary>
    public static OutlinerDocumentModel ReadLayers(
        RhinoDoc doc,
        IDictionary<Guid, string>? provisionalNames,
        ISet<int> loadedLayerIndices,
        OutlinerRefreshMetrics? metrics = null)
    {
        // A null set is treated as empty, which yields layers only.
        ISet<int> loadedIndices = loadedLayerIndices ?? new HashSet<int>();
        List<Layer>? layers = null;
        IDictionary<int, Layer>? layersByIndex = null;
        IDictionary<Guid, LayerState>? layerStates = null;
        List<OutlinerLayerModel>? layerModels = null;

        Measure(metrics, OutlinerRefreshStage.Layers, () =>
        {
            layers = GetActiveLayers(doc);
            var layersById = layers.ToDictionary(layer => layer.Id);
            layersByIndex = layers.ToDictionary(layer => layer.Index);
            layerStates = CreateLayerStates(layers, layersById);
            layerModels = CreateLayerEntries(doc, layers, layerStates, loadedIndices);
        });

        var objects = Measure(
            metrics,
            OutlinerRefreshStage.ObjectEnumeration,
            () => GetTopLevelObjects(doc, loadedIndices));

        var objectModels = Measure(
            metrics,
            OutlinerRefreshStage.ObjectPresentation,
            () => CreateObjectEntries(
                doc,
                objects,
                provisionalNames ?? new Dictionary<Guid, string>(),
                layersByIndex!,
                layerStates!));

        var groupModels = Measure(
            metrics,
            OutlinerRefreshStage.Groups,
            () => CreateGroupEntries(doc, objects, objectModels));

        var blockDefinitions = ReadBlockDefinitions(doc, objectModels);

        return new OutlinerDocumentModel(
            layerModels!,
            objectModels,
            groupModels,
            new Dictionary<Guid, OutlinerHistoryModel>(),
            blockDefinitions);
    }

    /// <summary>
    /// Uses the same enumerator settings as the tree, so this count matches the objects a full Read
    /// would list.
    /// </summary>
    public static int CountTopLevelObjects(RhinoDoc doc)
    {
        return doc.Objects.ObjectCount(CreateObjectEnumeratorSettings());
    }

    /// <summary>
    /// Returns a map from layer index to object count; a layer with no qualifying objects has no
    /// entry at all. For example, three objects on layer 2 and one on layer 5 give {2: 3, 5: 1}. A
    /// null document gives an empty map.
    /// </summary>
    public static IDictionary<int, int> CountTopLevelObjectsByLayer(RhinoDoc doc)
    {
        var counts = new Dictionary<int, int>();
        if (doc == null) return counts;
        foreach (var obj in doc.Objects.GetObjectList(CreateObjectEnumeratorSettings()))
        {
            if (obj == null || obj.IsDeleted) continue;
            var layerIndex = obj.Attributes.LayerIndex;
            counts[layerIndex] = counts.TryGetValue(layerIndex, out var count) ? count + 1 : 1;
        }
        return counts;
    }

    /// <summary>
    /// Reads the objects of the selected loaded layers. Fails unless every target layer
    /// still exists in the current document and model, every rebuilt object belongs to
    /// a dirty layer, and every group membership is found in the supplied groups.
    /// </summary>
    internal static bool TryReadLayerObjects(
        RhinoDoc doc,
        OutlinerDocumentModel model,
        IEnumerable<int> layerIndices,
        IDictionary<Guid, string> provisionalNames,
        out IDictionary<Guid, IList<OutlinerObjectModel>> objectsByLayerId,
        out string failureReason,
        IDictionary<int, OutlinerGroupModel>? groupsByIndex = null)
    {
        // Both outputs are assigned before any early return, so callers always receive non-null
        // values even on failure.
        objectsByLayerId = new Dictionary<Guid, IList<OutlinerObjectModel>>();
        failureReason = string.Empty;
        if (doc == null || model == null)
        {
            failureReason = "missing-document-model";
            return false;
        }

        // Negative indices are dropped and duplicates collapse, so for example [3, 3, -1] becomes
        // the single dirty layer 3.
        var dirtyIndices = new HashSet<int>((layerIndices ?? Enumerable.Empty<int>()).Where(index => index >= 0));
        if (dirtyIndices.Count == 0)
        {
            failureReason = "no-dirty-layers";
            return false;
        }

        var dirtyLayersByIndex = new Dictionary<int, OutlinerLayerModel>();
        foreach (var layerIndex in dirtyIndices)
        {
            if (!model.LayersByIndex.TryGetValue(layerIndex, out var existingLayer))
            {
                failureReason = "missing-layer-model";
                return false;
            }

            // Comparing Ids catches the case where the index now holds a different layer than the
            // one the model recorded.
            var rhinoLayer = doc.Layers[layerIndex];
            if (rhinoLayer == null || rhinoLayer.IsDeleted || rhinoLayer.Id != existingLayer.Id)
            {
                failureReason = "changed-layer-table";
                return false;
            }

            dirtyLayersByIndex[layerIndex] = existingLayer;
            // Every dirty layer gets a list even if it ends up empty, so the caller can tell that
            // the layer was rebuilt and now has no objects.
            objectsByLayerId[existingLayer.Id] = new List<OutlinerObjectModel>();
        }

        // Explicit groups let the caller pass freshly rebuilt group definitions instead of the
        // model's possibly stale ones.
        var finalGroupsByIndex = groupsByIndex ?? model.GroupsByIndex;

        var objectNameSnapshot = ObjectManagerPlugin.Instance?.NameStore?.GetObjectSnapshot(doc.RuntimeSerialNumber);
        // Names in untouched layers stay reserved, so a generated name here cannot collide with an
        // object the rebuild leaves alone.
        var usedNames = new HashSet<string>(
            model.Objects
                .Where(item => !dirtyIndices.Contains(item.LayerIndex))
                .Select(item => item.DisplayName)
                .Where(name => !string.IsNullOrWhiteSpace(name)),
            StringComparer.OrdinalIgnoreCase);
        // All resolved names are reserved in a first pass, before any name is generated, so a
        // generated "Base.001" cannot take a name that an object later in the list resolves to.
        var replacements = GetTopLevelObjects(doc, dirtyIndices);
        foreach (var rhinoObject in replacements)
        {
            if (ObjectNamingService.TryResolveName(rhinoObject, objectNameSnapshot, out var resolvedName))
                usedNames.Add(resolvedName.Name);
        }

        var nextNumberByBaseName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var rhinoObject in replacements)
        {
            // Replacements were filtered by the dirty indices, so this only fails if an object
            // reports a layer index outside that set.
            if (!dirtyLayersByIndex.TryGetValue(rhinoObject.Attributes.LayerIndex, out var layerModel))
            {
                failureReason = "object-outside-dirty-layers";
                return false;
            }

            var presentation = ObjectPresentation.FromObject(
                rhinoObject,
                doc.ModelAbsoluteTolerance,
                doc.ModelAngleToleranceRadians);
            var hasResolvedName = ObjectNamingService.TryResolveName(
                rhinoObject,
                objectNameSnapshot,
                out var resolvedName);
            var isProvisional = !hasResolvedName;
            string displayName;
            if (hasResolvedName)
            {
                provisionalNames?.Remove(rhinoObject.Id);
                displayName = resolvedName.Name;
            }
            else if (provisionalNames != null
                     && provisionalNames.TryGetValue(rhinoObject.Id, out displayName)
                     && IsProvisionalNameForBase(displayName, presentation.BaseName)
                     && !usedNames.Contains(displayName))
            {
                usedNames.Add(displayName);
            }
            else
            {
                displayName = NextAvailableName(presentation.BaseName, usedNames, nextNumberByBaseName);
                if (provisionalNames != null)
                    provisionalNames[rhinoObject.Id] = displayName;
            }

            // Every group index must exist in the supplied groups, or the whole rebuild fails
            // rather than dropping the membership. Repeated indices that map to the same group Id
            // are added once.
            var rawGroups = rhinoObject.Attributes.GetGroupList() ?? Array.Empty<int>();
            var groupIds = new List<Guid>();
            foreach (var groupIndex in rawGroups)
            {
                if (!finalGroupsByIndex.TryGetValue(groupIndex, out var groupModel))
                {
                    failureReason = "unknown-group-membership";
                    return false;
                }
                if (!groupIds.Contains(groupModel.Id))
                    groupIds.Add(groupModel.Id);
            }

            var hasManualOrder = ObjectOrderStore.TryGetOrder(rhinoObject, out var manualOrder);
            var favorite = FavoriteCodec.Read(rhinoObject.Attributes.GetUserString(
                FavoriteUserTextKey));

            // The inherited flags use the same rule as LayerState: the object is hidden if its
            // layer is switched off itself or hides via an ancestor, and locked if the layer or an
            // ancestor is locked.
            objectsByLayerId[layerModel.Id].Add(new OutlinerObjectModel
            {
                Id = rhinoObject.Id,
                RuntimeSerialNumber = rhinoObject.RuntimeSerialNumber,
                LayerIndex = layerModel.Index,
                LayerId = layerModel.Id,
                BlockDefinitionId = (rhinoObject as InstanceObject)?.InstanceDefinition?.Id ?? Guid.Empty,
                SortOrder = hasManualOrder ? manualOrder : null,
                DisplayName = displayName,
                NameKind = hasResolvedName
                    ? resolvedName.Kind
                    : OutlinerResolvedNameKind.Ephemeral,
                IsProvisional = isProvisional,
                IsUserNamed = hasResolvedName && resolvedName.IsUserNamed,
                IconKind = presentation.IconKind,
                IsHidden = rhinoObject.IsHidden,
                IsLocked = rhinoObject.IsLocked,
                IsReference = rhinoObject.IsReference,
                IsFavorite = favorite.IsFavorite,
                CanEditFavorite = favorite.CanEdit && !rhinoObject.IsReference,
                InheritedHidden = !layerModel.OwnVisible || layerModel.InheritedHidden,
                InheritedLocked = layerModel.OwnLocked || layerModel.InheritedLocked,
                GroupIds = groupIds
            });
        }

        return true;
    }

    /// <summary>
    /// Reads definitions for selected existing groups only.
    /// </summary>
    internal static bool TryReadGroups(
        RhinoDoc doc,
        OutlinerDocumentModel model,
        IEnumerable<int> groupIndices,
        out IDictionary<int, OutlinerGroupModel?> replacements,
        out string failureReason)
    {
        // Dirty groups that are gone or empty are mapped to null, so the caller can tell a removal
        // apart from an update.
        replacements = new Dictionary<int, OutlinerGroupModel?>();
        failureReason = string.Empty;
        if (doc == null || model == null)
        {
            failureReason = "missing-document-model";
            return false;
        }

        // Negative indices are dropped and duplicates collapse, as in TryReadLayerObjects.
        var dirtyIndices = new HashSet<int>((groupIndices ?? Enumerable.Empty<int>()).Where(index => index >= 0));
        if (dirtyIndices.Count == 0)
        {
            failureReason = "no-dirty-groups";
            return false;
        }

        // Group favorites come from the plugin's per-document favorite store, not from user text
        // as they do for objects and layers; with no store, no group is a favorite.
        var favorites = ObjectManagerPlugin.Instance?.FavoriteStore?.GetFavorites(doc.RuntimeSerialNumber)
            ?? new HashSet<Guid>();
        foreach (var groupIndex in dirtyIndices)
        {
            var group = doc.Groups.FindIndex(groupIndex);
            if (group == null || group.IsDeleted)
            {
                replacements[groupIndex] = null;
                continue;
            }

            var displayName = ObjectNamingService.ResolveGroupDisplayName(
                doc,
                group,
                OutlinerStrings.FormatDefaultGroupName(groupIndex + 1));
            // Members come from the document's group table, so they can include objects on any
            // layer; deleted, empty-Id and duplicate members are dropped.
            var memberIds = (doc.Groups.GroupMembers(groupIndex) ?? Array.Empty<RhinoObject>())
                .Where(item => item != null && !item.IsDeleted)
                .Select(item => item.Id)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();
            // Groups with no remaining members are reported as removals, matching
            // CreateGroupEntries, which leaves out empty groups.
            if (memberIds.Count == 0)
            {
                replacements[groupIndex] = null;
                continue;
            }

            replacements[groupIndex] = new OutlinerGroupModel
            {
                Id = group.Id,
                Index = groupIndex,
                Name = displayName,
                IsFavorite = favorites.Contains(group.Id),
                MemberIds = memberIds
            };
        }

        return true;
    }

    /// <summary>
    /// layerStates must hold an entry for every layer passed in, or the lookup throws. A null
    /// loaded set means all layers count as loaded.
    /// </summary>
    private static List<OutlinerLayerModel> CreateLayerEntries(
        RhinoDoc doc,
        IEnumerable<Layer> layers,
        IDictionary<Guid, LayerState> layerStates,
        ISet<int>? loadedLayerIndices = null)
    {
        return layers.Select(layer =>
        {
            var state = layerStates[layer.Id];
            var model = new OutlinerLayerModel
            {
                Id = layer.Id,
                Index = layer.Index,
                ParentId = layer.ParentLayerId,
                Name = layer.Name,
                FullPath = layer.FullPath,
                DefaultExpanded = layer.IsExpanded,
                IsCurrent = layer.Index == doc.Layers.CurrentLayerIndex,
                OwnVisible = state.OwnVisible,
                OwnLocked = state.OwnLocked,
                InheritedHidden = state.InheritedHidden,
                InheritedLocked = state.InheritedLocked,
                ObjectsLoaded = loadedLayerIndices == null || loadedLayerIndices.Contains(layer.Index)
            };
            ApplyLayerProperties(doc, layer, model);
            return model;
        }).ToList();
    }

    /// <summary>
    /// Fills the display columns not derived from the parent chain; also usable on its own to
    /// refresh an existing layer model. Does nothing if any argument is null.
    /// </summary>
    internal static void ApplyLayerProperties(RhinoDoc doc, Layer layer, OutlinerLayerModel model)
    {
        if (doc == null || layer == null || model == null)
            return;

        model.Color = layer.Color;
        // A layer counts as having a material if either a render material object or a non-negative
        // material index is present.
        model.HasMaterial = layer.RenderMaterial != null || layer.RenderMaterialIndex >= 0;
        model.LinetypeName = GetLinetypeName(doc, layer);
        model.PlotColor = layer.PlotColor;
        model.PlotWeightName = GetPlotWeightName(layer.PlotWeight);
        model.HasCustomSectionStyle = layer.GetCustomSectionStyle() != null;
        model.NewDetailVisible = layer.PerViewportIsVisibleInNewDetails;
        model.ModelVisible = layer.ModelIsVisible;
        var favorite = FavoriteCodec.Read(layer.GetUserString(
            FavoriteUserTextKey));
        model.IsFavorite = favorite.IsFavorite;
        // Reference layers never allow favorite edits, whatever the decoded value says.
        model.CanEditFavorite = favorite.CanEdit && !layer.IsReference;
    }

    /// <summary>
    /// Each layer gets its own empty visiting set, while the shared states map memoizes results, so
    /// each ancestor chain is resolved once.
    /// </summary>
    private static IDictionary<Guid, LayerState> CreateLayerStates(
        IEnumerable<Layer> layers,
        IDictionary<Guid, Layer> layersById)
    {
        var states = new Dictionary<Guid, LayerState>();
        foreach (var layer in layers)
        {
            GetOrCreateLayerState(layer, layersById, states, new HashSet<Guid>());
        }
        return states;
    }

    /// <summary>
    /// Resolves a layer's state after its parent's, recursively. The visiting set stops a cyclic
    /// parent chain: a layer met again mid-recursion, or one whose parent is not among the active
    /// layers, is treated as a root with nothing inherited.
    /// </summary>
    private static LayerState GetOrCreateLayerState(
        Layer layer,
        IDictionary<Guid, Layer> layersById,
        IDictionary<Guid, LayerState> states,
        ISet<Guid> visiting)
    {
        if (states.TryGetValue(layer.Id, out var existingState))
            return existingState;

        LayerState? parentState = null;
        if (layer.ParentLayerId != Guid.Empty
            && visiting.Add(layer.Id)
            && layersById.TryGetValue(layer.ParentLayerId, out var parent))
        {
            parentState = GetOrCreateLayerState(parent, layersById, states, visiting);
            visiting.Remove(layer.Id);
        }

        var inheritedHidden = parentState != null && !parentState.EffectiveVisible;
        var inheritedLocked = parentState != null && parentState.EffectiveLocked;
        // When an ancestor hides or locks the layer, its own setting is read from the persistent
        // value rather than IsVisible or IsLocked, since those then report the ancestor's effect.
        // Example: parent off and child persistently on gives OwnVisible true, InheritedHidden
        // true, so EffectiveVisible is false.
        var state = new LayerState(
            inheritedHidden ? layer.PersistentVisibility : layer.IsVisible,
            inheritedLocked ? layer.GetPersistentLocking() : layer.IsLocked,
            inheritedHidden,
            inheritedLocked);
        states[layer.Id] = state;
        return state;
    }

    private static string GetLinetypeName(RhinoDoc doc, Layer layer)
    {
        // An out-of-range linetype index gives a null name, which is passed on to the localizer
        // unchanged.
        var linetype = layer.LinetypeIndex >= 0 && layer.LinetypeIndex < doc.Linetypes.Count
            ? doc.Linetypes[layer.LinetypeIndex]
            : null;
        return OutlinerStrings.LocalizeLinetypeName(linetype?.Name);
    }

    /// <summary>
    /// Negative weight means no print, zero means default, otherwise up to two decimals in
    /// millimetres: 0.35 gives "0.35 mm", 0.5 gives "0.5 mm", 0.125 gives "0.13 mm".
    /// </summary>
    private static string GetPlotWeightName(double plotWeight)
    {
        if (plotWeight < 0.0)
            return OutlinerStrings.NoPrint;
        if (plotWeight == 0.0)
            return OutlinerStrings.Default;
        return $"{plotWeight:0.##} mm";
    }

    /// <summary>
    /// Returns non-deleted layers in the document's sorted order, then appends by index any that
    /// the sorted list left out. The seen set keeps each index once, which also keeps the
    /// index-keyed dictionaries built from this list free of duplicate keys.
    /// </summary>
    private static List<Layer> GetActiveLayers(RhinoDoc doc)
    {
        var layers = new List<Layer>();
        var seen = new HashSet<int>();

        var sortedIndices = doc.Layers.GetSorted();
        if (sortedIndices != null)
        {
            foreach (var layerIndex in sortedIndices)
            {
                var layer = layerIndex >= 0 && layerIndex < doc.Layers.Count
                    ? doc.Layers[layerIndex]
                    : null;
                if (layer != null && !layer.IsDeleted && seen.Add(layerIndex))
                    layers.Add(layer);
            }
        }

        for (int layerIndex = 0; layerIndex < doc.Layers.Count; layerIndex++)
        {
            var layer = doc.Layers[layerIndex];
            if (layer != null && !layer.IsDeleted && seen.Add(layerIndex))
                layers.Add(layer);
        }

        return layers;
    }

    /// <summary>
    /// Sorting by runtime serial number makes generated names follow object creation order, so the
    /// same objects get the same numbers across reads.
    /// </summary>
    private static List<RhinoObject> GetTopLevelObjects(RhinoDoc doc)
    {
        return doc.Objects.GetObjectList(CreateObjectEnumeratorSettings())
            .Where(item => item != null && !item.IsDeleted)
            .OrderBy(item => item.RuntimeSerialNumber)
            .ToList();
    }

    /// <summary>
    /// Enumerates each requested layer separately and keys the results by Id so an object is listed
    /// once, then applies the same serial-number order as the full read.
    /// </summary>
    private static List<RhinoObject> GetTopLevelObjects(RhinoDoc doc, IEnumerable<int> layerIndices)
    {
        var objects = new Dictionary<Guid, RhinoObject>();
        foreach (var layerIndex in layerIndices.Distinct())
        {
            var settings = CreateObjectEnumeratorSettings();
            settings.LayerIndexFilter = layerIndex;
            foreach (var item in doc.Objects.GetObjectList(settings))
            {
                if (item != null && !item.IsDeleted)
                    objects[item.Id] = item;
            }
        }
        return objects.Values.OrderBy(item => item.RuntimeSerialNumber).ToList();
    }

    /// <summary>
    /// Instance definition contents are excluded here; block components are read separately by
    /// ReadBlockDefinitions.
    /// </summary>
    private static ObjectEnumeratorSettings CreateObjectEnumeratorSettings()
    {
        // Keep this filter set identical for counters and object refreshes. Otherwise
        // the footer can claim different "visible objects" than the tree displays.
        return new ObjectEnumeratorSettings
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
    }

    /// <summary>
    /// Names in two passes: first every resolvable name is reserved, then each object takes its
    /// resolved name, a still-valid remembered provisional name, or a newly generated one.
    /// provisionalNames is edited in place: entries are removed once an object has a real name, and
    /// set when a name is generated.
    /// </summary>
    private static List<OutlinerObjectModel> CreateObjectEntries(
        RhinoDoc doc,
        IList<RhinoObject> objects,
        IDictionary<Guid, string> provisionalNames,
        IDictionary<int, Layer> layersByIndex,
        IDictionary<Guid, LayerState> layerStates)
    {
        var objectNameSnapshot = ObjectManagerPlugin.Instance?.NameStore?.GetObjectSnapshot(doc.RuntimeSerialNumber);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var rhinoObject in objects)
        {
            if (ObjectNamingService.TryResolveName(rhinoObject, objectNameSnapshot, out var resolvedName))
                usedNames.Add(resolvedName.Name);
        }

        var nextNumberByBaseName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var models = new List<OutlinerObjectModel>(objects.Count);

        foreach (var rhinoObject in objects)
        {
            var presentation = ObjectPresentation.FromObject(
                rhinoObject,
                doc.ModelAbsoluteTolerance,
                doc.ModelAngleToleranceRadians);
            var hasResolvedName = ObjectNamingService.TryResolveName(rhinoObject, objectNameSnapshot, out var resolvedName);
            var isProvisional = !hasResolvedName;
            string displayName;
            if (hasResolvedName)
            {
                provisionalNames.Remove(rhinoObject.Id);
                displayName = resolvedName.Name;
            }
            else if (provisionalNames.TryGetValue(rhinoObject.Id, out displayName)
                     && IsProvisionalNameForBase(displayName, presentation.BaseName)
                     && !usedNames.Contains(displayName))
            {
                usedNames.Add(displayName);
            }
            else
            {
                displayName = NextAvailableName(presentation.BaseName, usedNames, nextNumberByBaseName);
                provisionalNames[rhinoObject.Id] = displayName;
            }

            var hasManualOrder = ObjectOrderStore.TryGetOrder(rhinoObject, out var manualOrder);
            // An object whose layer index is not among the active layers gets an empty LayerId and
            // neither inherited flag.
            layersByIndex.TryGetValue(rhinoObject.Attributes.LayerIndex, out var directLayer);
            LayerState? directState = null;
            var hasDirectState = directLayer != null
                && layerStates.TryGetValue(directLayer.Id, out directState);
            var favorite = FavoriteCodec.Read(rhinoObject.Attributes.GetUserString(
                FavoriteUserTextKey));

            models.Add(new OutlinerObjectModel
            {
                Id = rhinoObject.Id,
                RuntimeSerialNumber = rhinoObject.RuntimeSerialNumber,
                LayerIndex = rhinoObject.Attributes.LayerIndex,
                LayerId = directLayer?.Id ?? Guid.Empty,
                BlockDefinitionId = (rhinoObject as InstanceObject)?.InstanceDefinition?.Id ?? Guid.Empty,
                SortOrder = hasManualOrder ? manualOrder : null,
                DisplayName = displayName,
                NameKind = hasResolvedName ? resolvedName.Kind : OutlinerResolvedNameKind.Ephemeral,
                IsProvisional = isProvisional,
                IsUserNamed = hasResolvedName && resolvedName.IsUserNamed,
                IconKind = presentation.IconKind,
                IsHidden = rhinoObject.IsHidden,
                IsLocked = rhinoObject.IsLocked,
                IsReference = rhinoObject.IsReference,
                IsFavorite = favorite.IsFavorite,
                CanEditFavorite = favorite.CanEdit && !rhinoObject.IsReference,
                InheritedHidden = hasDirectState && !directState!.EffectiveVisible,
                InheritedLocked = hasDirectState && directState!.EffectiveLocked
            });
        }

        return models;
    }

    /// <summary>
    /// Builds one entry per distinct block definition referenced by the given objects; definitions
    /// that are missing or deleted are skipped. Component names are generated each call and never
    /// stored, so they depend only on the definition's current contents.
    /// </summary>
    internal static IDictionary<Guid, OutlinerBlockDefinitionModel> ReadBlockDefinitions(
        RhinoDoc doc,
        IEnumerable<OutlinerObjectModel> objectModels)
    {
        var definitions = new Dictionary<Guid, OutlinerBlockDefinitionModel>();
        if (doc == null)
            return definitions;

        foreach (var definitionId in (objectModels ?? Enumerable.Empty<OutlinerObjectModel>())
                     .Select(item => item?.BlockDefinitionId ?? Guid.Empty)
                     .Where(id => id != Guid.Empty)
                     .Distinct())
        {
            var definition = doc.InstanceDefinitions.FindId(definitionId);
            if (definition == null || definition.IsDeleted)
                continue;

            var objects = definition.GetObjects() ?? Array.Empty<RhinoObject>();
            // Existing component names are reserved first, so a generated "Base.001" cannot
            // duplicate a name another component already carries.
            var usedNames = new HashSet<string>(
                objects
                    .Where(item => item != null)
                    .Select(item => item.Attributes.Name)
                    .Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.OrdinalIgnoreCase);
            var nextNumberByBaseName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var components = new List<OutlinerBlockComponentModel>();

            // Index is the position in the definition's object array, so skipping deleted entries
            // leaves gaps in the indices.
            for (int componentIndex = 0; componentIndex < objects.Length; componentIndex++)
            {
                var rhinoObject = objects[componentIndex];
                if (rhinoObject == null || rhinoObject.IsDeleted)
                    continue;

                var presentation = ObjectPresentation.FromObject(
                    rhinoObject,
                    doc.ModelAbsoluteTolerance,
                    doc.ModelAngleToleranceRadians);
                var existingName = rhinoObject.Attributes.Name;
                var displayName = string.IsNullOrWhiteSpace(existingName)
                    ? NextAvailableName(presentation.BaseName, usedNames, nextNumberByBaseName)
                    : existingName.Trim();
                var layerIndex = rhinoObject.Attributes.LayerIndex;
                var layer = layerIndex >= 0 && layerIndex < doc.Layers.Count
                    ? doc.Layers[layerIndex]
                    : null;

                components.Add(new OutlinerBlockComponentModel
                {
                    ObjectId = rhinoObject.Id,
                    Index = componentIndex,
                    DisplayName = displayName,
                    IconKind = presentation.IconKind,
                    LayerIndex = layerIndex,
                    LayerPath = layer?.FullPath ?? layer?.Name ?? string.Empty
                });
            }

            definitions[definition.Id] = new OutlinerBlockDefinitionModel
            {
                Id = definition.Id,
                Name = definition.Name ?? string.Empty,
                Components = components
            };
        }

        return definitions;
    }

    /// <summary>
    /// Membership is taken only from the objects passed in, so after a partial read a group lists
    /// only its members on loaded layers. Groups are returned in index order, and deleted or
    /// memberless groups are left out.
    /// </summary>
    private static List<OutlinerGroupModel> CreateGroupEntries(
        RhinoDoc doc,
        IList<RhinoObject> objects,
        IList<OutlinerObjectModel> objectModels)
    {
        var membership = new OutlinerGroupMembershipIndex();

        foreach (var rhinoObject in objects)
        {
            membership.Add(rhinoObject.Id, rhinoObject.Attributes.GetGroupList());
        }

        var groups = new List<OutlinerGroupModel>();
        var groupsByIndex = new Dictionary<int, OutlinerGroupModel>();
        var favorites = ObjectManagerPlugin.Instance?.FavoriteStore?.GetFavorites(doc.RuntimeSerialNumber)
            ?? new HashSet<Guid>();
        foreach (var entry in membership.MemberIdsByGroupIndex.OrderBy(item => item.Key))
        {
            var groupIndex = entry.Key;
            var group = doc.Groups.FindIndex(groupIndex);
            if (group == null || group.IsDeleted)
                continue;

            var memberIds = entry.Value;
            if (memberIds.Count == 0)
                continue;

            var displayName = ObjectNamingService.ResolveGroupDisplayName(
                doc,
                group,
                OutlinerStrings.FormatDefaultGroupName(groupIndex + 1));

            var groupModel = new OutlinerGroupModel
            {
                Id = group.Id,
                Index = groupIndex,
                Name = displayName,
                IsFavorite = favorites.Contains(group.Id),
                MemberIds = memberIds
            };
            groups.Add(groupModel);
            groupsByIndex[groupIndex] = groupModel;
        }

        // Objects in no group keep the GroupIds they were created with, and indices of deleted
        // groups are dropped from the rest.
        foreach (var objectModel in objectModels)
        {
            if (membership.GroupIndicesByObjectId.TryGetValue(objectModel.Id, out var groupIndices))
            {
                objectModel.GroupIds = groupIndices
                    .Where(groupsByIndex.ContainsKey)
                    .Select(index => groupsByIndex[index].Id)
                    .Distinct()
                    .ToList();
            }
        }

        return groups;
    }

    /// <summary>
    /// With no metrics object the action runs directly and untimed.
    /// </summary>
    private static T Measure<T>(
        OutlinerRefreshMetrics? metrics,
        OutlinerRefreshStage stage,
        Func<T> action)
    {
        return metrics != null ? metrics.Measure(stage, action) : action();
    }

    private static void Measure(
        OutlinerRefreshMetrics? metrics,
        OutlinerRefreshStage stage,
        Action action)
    {
        if (metrics == null)
            action();
        else
            metrics.Measure(stage, action);
    }

    /// <summary>
    /// Immutable per-layer result of GetOrCreateLayerState: own flags plus what the ancestors
    /// impose.
    /// </summary>
    private sealed class LayerState
    {
        public LayerState(
            bool ownVisible,
            bool ownLocked,
            bool inheritedHidden,
            bool inheritedLocked)
        {
            OwnVisible = ownVisible;
            OwnLocked = ownLocked;
            InheritedHidden = inheritedHidden;
            InheritedLocked = inheritedLocked;
        }

        public bool OwnVisible { get; }

        public bool OwnLocked { get; }

        public bool InheritedHidden { get; }

        public bool InheritedLocked { get; }

        /// <summary>
        /// Visible only if the layer is on itself and no ancestor hides it.
        /// </summary>
        public bool EffectiveVisible => OwnVisible && !InheritedHidden;

        /// <summary>
        /// Locked if either the layer itself or any ancestor is locked.
        /// </summary>
        public bool EffectiveLocked => OwnLocked || InheritedLocked;
    }

    /// <summary>
    /// Each base name keeps its own counter so repeated calls do not rescan from 1. Example: base
    /// "Curve", used names {"Curve.001"}, no counter yet: 001 is taken, 002 is returned, the
    /// counter becomes 3 and "Curve.002" is added to usedNames.
    /// </summary>
    private static string NextAvailableName(
        string baseName,
        ISet<string> usedNames,
        IDictionary<string, int> nextNumberByBaseName)
    {
        if (!nextNumberByBaseName.TryGetValue(baseName, out var number))
            number = 1;

        string candidate;
        do
        {
            // The format pads the number to at least three digits.
            candidate = $"{baseName}.{number:000}";
            number++;
        }
        while (usedNames.Contains(candidate));

        nextNumberByBaseName[baseName] = number;
        usedNames.Add(candidate);
        return candidate;
    }

    /// <summary>
    /// Accepts exactly the base name, a dot and three digits, ignoring case: with base "Curve",
    /// "curve.007" passes, while "Curve.07", "Curve.0a7" and "Curve.1234" fail.
    /// </summary>
    private static bool IsProvisionalNameForBase(string name, string baseName)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(baseName))
            return false;

        var expectedPrefix = baseName + ".";
        if (!name.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase)
            || name.Length != expectedPrefix.Length + 3)
        {
            return false;
        }

        return name.Skip(expectedPrefix.Length).All(char.IsDigit);
    }
}
