/*
 * Builds an Eto TreeGridItem forest from the outliner document model in two phases.
 * BuildVisibleSets first decides which layers, objects and groups survive the layer filter,
 * content filter, search and reveal requests, and which layer and group rows must be forced open.
 * Project then creates the layer rows, fills each one with a per-layer projection of group slices,
 * object rows, history sections and block components, and finally nests layer rows under their
 * parents. A group is projected separately on each layer that holds its members, as a slice keyed
 * by group and layer. When compact history is on, a stack plan moves input object rows under their
 * result rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace ObjectManager.Outliner
{
	/// <summary>
	/// Converts the editor-independent outliner model into TreeGridItem snapshots.
	///
	/// The projected TreeGridItem tags carry stable identities together with the Rhino indexes
	/// known to the OutlinerDocumentModel.
	/// </summary>
	internal static class OutlinerTreeProjector
	{
		/// <summary>
		/// Returns the root rows plus lookup tables for layer, object and group-slice rows, the
		/// layer row count and a visible object count. Every included layer row is created before
		/// any nesting, so parent lookups by id succeed whatever order the layers have in
		/// model.Layers.
		/// </summary>
		public static OutlinerSnapshot Project(
			OutlinerDocumentModel model,
			OutlinerIconFactory icons,
			IDictionary<Guid, bool> layerExpansionState,
			IDictionary<OutlinerGroupSliceKey, bool> groupExpansionState,
			IDictionary<Guid, bool> historyExpansionState,
			OutlinerViewState viewState,
			OutlinerIsolateState isolateState,
			ISet<Guid> selectedObjectIds = null,
			IDictionary<OutlinerGroupSliceKey, int> groupOrders = null)
		{
			var layersById = model.LayersById;
			var layersByIndex = model.LayersByIndex;
			var objectsById = model.ObjectsById;
			var groupHierarchy = model.GroupHierarchy;

			var includedLayerIds = new HashSet<Guid>();
			var includedObjectIds = new HashSet<Guid>();
			var includedGroupIds = new HashSet<Guid>();
			var temporaryExpandedLayerIds = new HashSet<Guid>();
			var temporaryExpandedGroupIds = new HashSet<Guid>();
			// A null plan disables stacking everywhere downstream, because CreateObjectItem,
			// ShouldStackObject and AttachHistoryStackItems all treat null as "no stacking".
			var historyStackPlan = viewState.CompactHistory ? OutlinerHistoryStackPlanner.Create(model) : null;
			BuildVisibleSets(
				model,
				layersById,
				layersByIndex,
				objectsById,
				groupHierarchy,
				viewState,
				selectedObjectIds,
				includedLayerIds,
				includedObjectIds,
				includedGroupIds,
				temporaryExpandedLayerIds,
				temporaryExpandedGroupIds);
			// These counts fill each layer row's Count column; a layer missing from the dictionary
			// is shown as 0.
			var visibleObjectCountsByLayer = CreateVisibleObjectCountsByLayer(model, viewState, includedObjectIds);

			var rowsByLayerIndex = new Dictionary<int, TreeGridItem>();
			var rowsByLayerId = new Dictionary<Guid, TreeGridItem>();
			var objectRowsById = new Dictionary<Guid, TreeGridItem>();
			var groupSliceRowsByKey = new Dictionary<OutlinerGroupSliceKey, TreeGridItem>();
			var roots = new TreeGridItemCollection();

			// First pass: creates each included layer row and indexes it by layer index and by id,
			// without nesting anything yet.
			foreach (var layer in model.Layers.Where(layer => includedLayerIds.Contains(layer.Id)))
			{
				int visibleObjectCount;
				var item = CreateLayerItem(
					layer,
					icons,
					layerExpansionState,
					isolateState,
					temporaryExpandedLayerIds.Contains(layer.Id),
					visibleObjectCountsByLayer.TryGetValue(layer.Id, out visibleObjectCount) ? visibleObjectCount : 0);
				rowsByLayerIndex[layer.Index] = item;
				rowsByLayerId[layer.Id] = item;
			}

			// A layer becomes a root when it has no parent or when its parent was not included, so
			// a row whose parent was filtered out still appears at the top level instead of
			// vanishing. Roots keep model.Layers order.
			foreach (var layer in model.Layers.Where(layer => includedLayerIds.Contains(layer.Id)))
			{
				var item = rowsByLayerIndex[layer.Index];
				if (layer.ParentId == Guid.Empty || !rowsByLayerId.ContainsKey(layer.ParentId))
					roots.Add(item);
			}

			// Content is attached before sublayers (next pass), so inside a layer row the group
			// and object rows come first and the sublayer rows follow. LayersOnly skips content;
			// only All materializes object rows, so any other mode gets group rows without
			// objects.
			foreach (var layer in model.Layers.Where(layer => includedLayerIds.Contains(layer.Id)))
			{
				TreeGridItem layerItem;
				if (!rowsByLayerIndex.TryGetValue(layer.Index, out layerItem))
					continue;

				if (viewState.DisplayMode != OutlinerDisplayMode.LayersOnly)
				{
					var content = ProjectLayerContent(model, layer, icons, groupExpansionState, historyExpansionState, isolateState, includedObjectIds, includedGroupIds, temporaryExpandedGroupIds, historyStackPlan, viewState.DisplayMode == OutlinerDisplayMode.All, groupOrders);
					foreach (var child in content.Roots)
						layerItem.Children.Add(child);
					foreach (var objectRow in content.ObjectItems)
						objectRowsById[objectRow.Key] = objectRow.Value;
					foreach (var sliceRow in content.GroupSliceItems)
						groupSliceRowsByKey[sliceRow.Key] = sliceRow.Value;
				}
			}

			// Last pass nests each included layer under its parent's row when that parent row
			// exists; layers already added as roots are the ones skipped here.
			foreach (var layer in model.Layers.Where(layer => includedLayerIds.Contains(layer.Id)))
			{
				TreeGridItem parentItem;
				if (layer.ParentId != Guid.Empty && rowsByLayerId.TryGetValue(layer.ParentId, out parentItem))
					parentItem.Children.Add(rowsByLayerIndex[layer.Index]);
			}

			// In this case BuildVisibleSets adds no objects, so includedObjectIds is empty and the
			// count has to come from the layers' own TopLevelObjectCount values instead.
			var compactDescentForCount = viewState.DisplayMode == OutlinerDisplayMode.LayersOnly
				&& !viewState.HasSearch
				&& !viewState.ContentFilter.IsActive;
			// Summed as long and clamped so a huge total cannot overflow; negative counts count as
			// 0. Example: filtered layers with counts 3, -1 and 5 give 8.
			var totalVisibleObjectCount = compactDescentForCount
				? (int)Math.Min(int.MaxValue, model.Layers.Where(layer => viewState.LayerFilter.Matches(layer, model)).Sum(layer => (long)Math.Max(0, layer.TopLevelObjectCount)))
				: includedObjectIds.Count;

			return new OutlinerSnapshot(roots, rowsByLayerId, objectRowsById, groupSliceRowsByKey, groupHierarchy, rowsByLayerId.Count, totalVisibleObjectCount);
		}

		/// <summary>
		/// Expansion precedence is: temporarily expanded (from a reveal or search path), then the
		/// remembered per-layer state, then the layer's DefaultExpanded. Returns null when layer or
		/// icons is null.
		/// </summary>
		internal static TreeGridItem CreateLayerItem(
			OutlinerLayerModel layer,
			OutlinerIconFactory icons,
			IDictionary<Guid, bool> layerExpansionState,
			OutlinerIsolateState isolateState,
			bool temporarilyExpanded = false,
			int visibleObjectCount = 0)
		{
			if (layer == null || icons == null)
				return null;

			bool expanded;
			if (temporarilyExpanded)
				expanded = true;
			else if (layerExpansionState == null || !layerExpansionState.TryGetValue(layer.Id, out expanded))
				expanded = layer.DefaultExpanded;

			// Values are positional and map to columns by their place in the array; for a layer
			// the leading object-icon slot is null, the provisional flag is false, the
			// current-layer icon is null unless the layer is current, and the last value is the
			// unavailable flag.
			var item = CreateTreeItem(
				null,
				layer.Name,
				false,
				layer.IsCurrent ? icons.GetCurrentLayerIcon() : null,
				GetLayerVisibilityIcon(layer, icons, isolateState),
				GetLayerLockIcon(layer, icons, isolateState),
				icons.GetColorSwatch(layer.Color),
				icons.GetMaterialSwatch(layer.HasMaterial),
				layer.LinetypeName,
				icons.GetColorSwatch(layer.PlotColor),
				layer.PlotWeightName,
				layer.HasCustomSectionStyle ? OutlinerStrings.Custom : OutlinerStrings.Default,
				icons.GetNewDetailVisibilityIcon(layer.NewDetailVisible),
				icons.GetModelVisibilityIcon(layer.ModelVisible, !layer.OwnVisible || layer.InheritedHidden),
				layer.IsUnavailable);
			// Favorite and Count are written by named index after construction rather than
			// positionally; the favorite icon is rendered as not editable when CanEditFavorite is
			// false.
			item.SetValue(OutlinerValueIndex.Favorite, icons.GetFavoriteIcon(layer.IsFavorite, !layer.CanEditFavorite));
			item.SetValue(OutlinerValueIndex.Count, Math.Max(0, visibleObjectCount));
			item.Expanded = expanded;
			// The tag carries both the stable layer id and the model's layer index, so handlers
			// can find the layer either way.
			item.Tag = OutlinerNodeReference.ForLayer(layer.Id, layer.Index);
			return item;
		}

		/// <summary>
		/// Builds the children of one layer row: a deferred-load placeholder, or group slice rows
		/// nested by group hierarchy, then object rows placed under their canonical group or at the
		/// layer root, and finally history-stacked inputs moved under their results.
		/// </summary>
		internal static OutlinerLayerProjection ProjectLayerContent(
			OutlinerDocumentModel model,
			OutlinerLayerModel layer,
			OutlinerIconFactory icons,
			IDictionary<OutlinerGroupSliceKey, bool> groupExpansionState,
			IDictionary<Guid, bool> historyExpansionState,
			OutlinerIsolateState isolateState,
			ISet<Guid> includedObjectIds = null,
			ISet<Guid> includedGroupIds = null,
			ISet<Guid> temporaryExpandedGroupIds = null,
			OutlinerHistoryStackPlan historyStackPlan = null,
			bool includeObjectRows = true,
			IDictionary<OutlinerGroupSliceKey, int> groupOrders = null)
		{
			var projection = new OutlinerLayerProjection();
			if (model == null || layer == null || icons == null)
				return projection;

			// A layer whose objects are not loaded yet gets a single placeholder row tagged for
			// deferred loading; no objects or groups are projected and VisibleObjectCount keeps
			// its default.
			if (layer.HasDeferredObjects)
			{
				var loadItem = CreateRelationshipItem(null, OutlinerStrings.ObjectsExpandToLoad, true);
				loadItem.Tag = OutlinerNodeReference.ForDeferredLayerObjects(layer.Id, layer.Index);
				projection.Roots.Add(loadItem);
				return projection;
			}

			// A null includedObjectIds means every object on this layer is shown.
			var objects = SortObjects(model.Objects.Where(item =>
					item.LayerId == layer.Id
					&& (includedObjectIds == null || includedObjectIds.Contains(item.Id))))
				.ToList();
			projection.VisibleObjectCount = objects.Count;
			if (objects.Count == 0)
				return projection;

			var visibleObjectIds = new HashSet<Guid>(objects.Select(item => item.Id));
			var groupHierarchy = model.GroupHierarchy;
			// Only groups with at least one shown member on this layer, and allowed by
			// includedGroupIds when that set is given, get a slice here.
			var groupIdsInLayer = new HashSet<Guid>(
				objects.SelectMany(item => item.GroupIds)
					.Where(id => includedGroupIds == null || includedGroupIds.Contains(id)));

			// Groups with an explicit order for this layer slice come first by ascending order,
			// then the rest by Index. Example: A with order 2, B without order and Index 0, C with
			// order 1 give C, A, B.
			var orderedGroups = model.Groups
				.Where(item => groupIdsInLayer.Contains(item.Id))
				.OrderBy(item =>
				{
					int order;
					return TryGetGroupOrder(groupOrders, item.Id, layer.Id, out order) ? 0 : 1;
				})
				.ThenBy(item =>
				{
					int order;
					return TryGetGroupOrder(groupOrders, item.Id, layer.Id, out order) ? order : int.MaxValue;
				})
				.ThenBy(item => item.Index)
				.ToList();

			foreach (var group in orderedGroups)
			{
				// Members are resolved across the whole document, not just this layer; ids with no
				// object model are dropped.
				var members = group.MemberIds
					.Select(id =>
					{
						OutlinerObjectModel member;
						return model.ObjectsById.TryGetValue(id, out member) ? member : null;
					})
					.Where(member => member != null)
					.ToList();
				// Counts all members on this layer, including ones hidden by filtering; a group
				// with none here gets no slice.
				var sliceMemberCount = members.Count(member => member.LayerId == layer.Id);
				if (sliceMemberCount == 0)
					continue;

				// When members span more than one layer the label shows slice size over total,
				// e.g. "Bolts (2/5)" for 2 of 5 members on this layer; a single-layer group shows
				// its plain name.
				var groupLabel = members.Select(member => member.LayerId).Distinct().Count() > 1
					? string.Format("{0} ({1}/{2})", group.Name, sliceMemberCount, members.Count)
					: group.Name;
				var groupItem = CreateRelationshipItem(icons.GetGroupIcon(), groupLabel, false);
				groupItem.SetValue(OutlinerValueIndex.Visibility, GetGroupVisibilityIcon(members, icons, isolateState, group.Id));
				groupItem.SetValue(OutlinerValueIndex.Lock, GetGroupLockIcon(members, icons, isolateState, group.Id));
				groupItem.SetValue(OutlinerValueIndex.Favorite, icons.GetFavoriteIcon(group.IsFavorite, !group.CanEditFavorite));
				// Counts only members that are shown on this layer, since visibleObjectIds holds
				// just this layer's filtered objects.
				groupItem.SetValue(OutlinerValueIndex.Count, group.MemberIds.Count(visibleObjectIds.Contains));
				var sliceKey = new OutlinerGroupSliceKey(group.Id, layer.Id);
				bool groupExpanded;
				// Precedence is temporary expansion, then remembered state for this exact slice,
				// then expanded by default, unlike layers, which fall back to DefaultExpanded.
				if (temporaryExpandedGroupIds != null && temporaryExpandedGroupIds.Contains(group.Id))
					groupExpanded = true;
				else if (groupExpansionState == null || !groupExpansionState.TryGetValue(sliceKey, out groupExpanded))
					groupExpanded = true;
				groupItem.Expanded = groupExpanded;
				groupItem.Tag = OutlinerNodeReference.ForGroupSlice(group.Id, layer.Id, layer.Index, group.Index);
				projection.GroupSliceItems[sliceKey] = groupItem;
			}

			// Create the full nested Rhino-group container path before any object rows.
			foreach (var group in orderedGroups)
			{
				TreeGridItem groupItem;
				if (!projection.GroupSliceItems.TryGetValue(new OutlinerGroupSliceKey(group.Id, layer.Id), out groupItem))
					continue;

				// The parent must have a slice on the same layer; when it has none here, this
				// group becomes a top-level content row of the layer instead.
				var parentGroupId = groupHierarchy.GetParentGroupId(group.Id);
				TreeGridItem parentGroupItem;
				if (parentGroupId != Guid.Empty
					&& projection.GroupSliceItems.TryGetValue(new OutlinerGroupSliceKey(parentGroupId, layer.Id), out parentGroupItem))
					parentGroupItem.Children.Add(groupItem);
				else
					projection.Roots.Add(groupItem);
			}

			// Keep the group rows, but do not materialize object rows unless they were requested.
			if (!includeObjectRows)
				return projection;

			// Each object row is created once, under its canonical container only. In any other
			// group that is not an ancestor of the canonical one, the object gets a lightweight
			// reference row; in an ancestor group nothing is added, because the row already
			// appears deeper in that nested path.
			foreach (var group in orderedGroups)
			{
				TreeGridItem groupItem;
				if (!projection.GroupSliceItems.TryGetValue(new OutlinerGroupSliceKey(group.Id, layer.Id), out groupItem))
					continue;

				foreach (var objectEntry in SortObjects(objects.Where(item => item.GroupIds.Contains(group.Id))))
				{
					var canonicalGroupId = groupHierarchy.GetCanonicalContainerId(objectEntry.Id);
					if (canonicalGroupId == group.Id)
					{
						var item = CreateObjectItem(
							model,
							objectEntry,
							model.ObjectsById,
							model.LayersByIndex,
							icons,
							historyExpansionState,
							canonicalGroupId,
							isolateState,
							historyStackPlan,
							visibleObjectIds);
						// A stacked input is still created and registered in ObjectItems but not
						// added here; AttachHistoryStackItems later places it under its result
						// row.
						if (!ShouldStackObject(objectEntry.Id, visibleObjectIds, historyStackPlan))
							groupItem.Children.Add(item);
						projection.ObjectItems[objectEntry.Id] = item;
					}
					else if (!groupHierarchy.IsAncestorOrSelf(group.Id, canonicalGroupId))
					{
						groupItem.Children.Add(CreateObjectReferenceItem(
							objectEntry,
							objectEntry.DisplayName,
							icons,
							OutlinerNodeReference.ForGroupMemberReference(objectEntry.Id, group.Id, objectEntry.LayerIndex, group.Index)));
					}
				}
			}

			// Objects with no canonical group, or whose canonical group has no slice on this
			// layer, become direct children of the layer row.
			foreach (var objectEntry in objects.Where(item =>
				groupHierarchy.GetCanonicalContainerId(item.Id) == Guid.Empty
					|| !projection.GroupSliceItems.ContainsKey(new OutlinerGroupSliceKey(groupHierarchy.GetCanonicalContainerId(item.Id), layer.Id))))
			{
				var item = CreateObjectItem(model, objectEntry, model.ObjectsById, model.LayersByIndex, icons, historyExpansionState, Guid.Empty, isolateState, historyStackPlan, visibleObjectIds);
				if (!ShouldStackObject(objectEntry.Id, visibleObjectIds, historyStackPlan))
					projection.Roots.Add(item);
				projection.ObjectItems[objectEntry.Id] = item;
			}

			// Must run after every object row on this layer is registered, because it looks inputs
			// up in ObjectItems.
			AttachHistoryStackItems(projection, historyStackPlan, historyExpansionState);

			return projection;
		}

		/// <summary>
		/// Reports false with order 0 when no order table is given or the group has no entry for
		/// this layer.
		/// </summary>
		private static bool TryGetGroupOrder(IDictionary<OutlinerGroupSliceKey, int> groupOrders, Guid groupId, Guid layerId, out int order)
		{
			order = 0;
			return groupOrders != null
				&& groupOrders.TryGetValue(new OutlinerGroupSliceKey(groupId, layerId), out order);
		}

		/// <summary>
		/// Without search or content filter, every layer passing the layer filter reports its
		/// TopLevelObjectCount, with negatives clamped to 0. Otherwise it counts included objects
		/// per layer, so layers with no included objects are absent from the result.
		/// </summary>
		private static IDictionary<Guid, int> CreateVisibleObjectCountsByLayer(
			OutlinerDocumentModel model,
			OutlinerViewState viewState,
			ISet<Guid> includedObjectIds)
		{
			if (model == null || viewState == null)
				return new Dictionary<Guid, int>();

			if (!viewState.HasSearch && !viewState.ContentFilter.IsActive)
			{
				return model.Layers
					.Where(layer => viewState.LayerFilter.Matches(layer, model))
					.ToDictionary(layer => layer.Id, layer => Math.Max(0, layer.TopLevelObjectCount));
			}

			var included = includedObjectIds ?? new HashSet<Guid>();
			return model.Objects
				.Where(item => included.Contains(item.Id))
				.GroupBy(item => item.LayerId)
				.ToDictionary(group => group.Key, group => group.Count());
		}


		/// <summary>
		/// Builds an object row with its icon, name, provisional flag, visibility, lock and
		/// favorite; all layer-only columns stay null. containerId is recorded in the tag, with
		/// Guid.Empty for objects at the layer root.
		/// </summary>
		private static TreeGridItem CreateObjectItem(
			OutlinerDocumentModel model,
			OutlinerObjectModel entry,
			IDictionary<Guid, OutlinerObjectModel> objectsById,
			IDictionary<int, OutlinerLayerModel> layersByIndex,
			OutlinerIconFactory icons,
			IDictionary<Guid, bool> historyExpansionState,
			Guid containerId,
			OutlinerIsolateState isolateState,
			OutlinerHistoryStackPlan historyStackPlan,
			ISet<Guid> visibleObjectIds)
		{
			var item = CreateTreeItem(
				icons.GetObjectIcon(entry.IconKind, entry.IsUnavailable),
				entry.DisplayName,
				entry.IsProvisional,
				null,
				GetObjectVisibilityIcon(entry, icons, isolateState),
				GetObjectLockIcon(entry, icons, isolateState),
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				null,
				entry.IsUnavailable);
			item.SetValue(OutlinerValueIndex.Favorite, icons.GetFavoriteIcon(entry.IsFavorite, !entry.CanEditFavorite));
			item.Tag = OutlinerNodeReference.ForObject(entry.Id, entry.LayerIndex, containerId);
			ApplyObjectRelationships(
				item,
				entry,
				model,
				icons,
				historyExpansionState,
				// Only inputs that are shown get stacked under this row; a filtered-out input stays
				// in the parents section.
				historyStackPlan == null ? null : new HashSet<Guid>(historyStackPlan.GetInputs(entry.Id).Where(visibleObjectIds.Contains)),
				historyStackPlan != null);
			return item;
		}

		/// <summary>
		/// Rebuilds the relationship children of an object row and reports whether any exist; it
		/// can be reapplied to an existing row because it clears the children first. Block
		/// components come first, then history parents, then history children.
		/// </summary>
		internal static bool ApplyObjectRelationships(
			TreeGridItem item,
			OutlinerObjectModel entry,
			OutlinerDocumentModel model,
			OutlinerIconFactory icons,
			IDictionary<Guid, bool> historyExpansionState,
			ISet<Guid> suppressedHistoryParentIds = null,
			bool omitHistoryChildren = false)
		{
			if (item == null || entry == null || model == null || icons == null)
				return false;

			// Clear the old relationship rows before rebuilding them.
			item.Children.Clear();
			// One remembered flag per object drives both the row's expansion and whether block
			// components are listed individually or summarized.
			bool historyExpanded = false;
			var hasHistoryExpansionState = historyExpansionState != null
				&& historyExpansionState.TryGetValue(entry.Id, out historyExpanded);

			AddBlockDefinitionComponents(item, entry, model, icons, hasHistoryExpansionState && historyExpanded);

			OutlinerHistoryModel history;
			if (model.HistoryByObjectId.TryGetValue(entry.Id, out history))
			{
				// Parents in the suppressed set are left out because they are already stacked
				// directly under this row.
				AddHistorySection(
					item,
					history.ParentIds.Where(id => suppressedHistoryParentIds == null || !suppressedHistoryParentIds.Contains(id)),
					entry,
					OutlinerHistorySectionKind.Parents,
					OutlinerStrings.HistoryParents,
					model.ObjectsById,
					model.LayersByIndex,
					icons);
				// CreateObjectItem sets omitHistoryChildren whenever a stack plan exists, so the
				// children section disappears in compact history mode.
				if (!omitHistoryChildren)
					AddHistorySection(
						item,
						history.ChildIds,
						entry,
						OutlinerHistorySectionKind.Children,
						OutlinerStrings.HistoryChildren,
						model.ObjectsById,
						model.LayersByIndex,
						icons);
			}

			// A row without relationship rows is collapsed and reports false; otherwise it stays
			// collapsed unless the remembered state says open.
			if (item.Children.Count == 0)
			{
				item.Expanded = false;
				return false;
			}

			item.Expanded = hasHistoryExpansionState && historyExpanded;
			return true;
		}

		/// <summary>
		/// True only when the plan maps this object to a result and that result is shown; an input
		/// whose result is filtered out stays in its normal place.
		/// </summary>
		private static bool ShouldStackObject(Guid objectId, ISet<Guid> visibleObjectIds, OutlinerHistoryStackPlan historyStackPlan)
		{
			Guid resultId;
			return historyStackPlan != null
				&& historyStackPlan.TryGetResult(objectId, out resultId)
				&& visibleObjectIds.Contains(resultId);
		}

		/// <summary>
		/// Moves each result row's input rows to the front of its children, ahead of its
		/// relationship rows. Only inputs projected on the same layer are found, since lookups go
		/// through this projection's ObjectItems.
		/// </summary>
		private static void AttachHistoryStackItems(OutlinerLayerProjection projection, OutlinerHistoryStackPlan historyStackPlan, IDictionary<Guid, bool> historyExpansionState)
		{
			if (projection == null || historyStackPlan == null)
				return;

			// Iterates a copy of ObjectItems.
			foreach (var resultEntry in projection.ObjectItems.ToList())
			{
				var inputs = historyStackPlan.GetInputs(resultEntry.Key)
					.Where(projection.ObjectItems.ContainsKey)
					.Select(id => projection.ObjectItems[id])
					.ToList();
				if (inputs.Count == 0)
					continue;

				// Existing relationship rows are captured, cleared and re-added after the inputs
				// so that the inputs come first.
				var relationships = resultEntry.Value.Children.OfType<TreeGridItem>().ToList();
				resultEntry.Value.Children.Clear();
				foreach (var input in inputs)
					resultEntry.Value.Children.Add(input);
				foreach (var relationship in relationships)
					resultEntry.Value.Children.Add(relationship);
				// Expansion is reset from remembered history state and defaults to collapsed.
				bool resultExpanded;
				resultEntry.Value.Expanded = historyExpansionState != null
					&& historyExpansionState.TryGetValue(resultEntry.Key, out resultExpanded)
					&& resultExpanded;
			}
		}

		/// <summary>
		/// Adds block definition component rows under an instance row. Nothing is added when the
		/// object has no definition id, the definition is unknown or it has no components.
		/// </summary>
		private static void AddBlockDefinitionComponents(
			TreeGridItem objectItem,
			OutlinerObjectModel instance,
			OutlinerDocumentModel model,
			OutlinerIconFactory icons,
			bool expanded)
		{
			OutlinerBlockDefinitionModel definition;
			if (instance.BlockDefinitionId == Guid.Empty
				|| !model.BlockDefinitionsById.TryGetValue(instance.BlockDefinitionId, out definition))
				return;

			if (definition.Components.Count == 0)
				return;

			// Component rows only appear after explicit expansion.
			if (!expanded)
			{
				// The collapsed summary row is tagged with Guid.Empty and -1 indexes, which keeps
				// it distinct from real component references.
				var summaryItem = CreateRelationshipItem(null, OutlinerStrings.FormatBlockComponents(definition.Components.Count), false);
				summaryItem.Tag = OutlinerNodeReference.ForBlockDefinitionComponent(Guid.Empty, instance.Id, -1, -1);
				objectItem.Children.Add(summaryItem);
				return;
			}

			foreach (var component in definition.Components)
			{
				// A component's layer path is appended in brackets when present, e.g. "Screw
				// [Parts::Fasteners]".
				var label = string.IsNullOrWhiteSpace(component.LayerPath)
					? component.DisplayName
					: string.Format("{0}  [{1}]", component.DisplayName, component.LayerPath);
				var item = CreateRelationshipItem(icons.GetObjectIcon(component.IconKind, false), label, false);
				item.Tag = OutlinerNodeReference.ForBlockDefinitionComponent(component.ObjectId, instance.Id, component.LayerIndex, component.Index);
				objectItem.Children.Add(item);
			}
		}

		/// <summary>
		/// An isolate state other than None overrides the normal icon. Otherwise the current layer
		/// shows no visibility icon, and other layers combine their own visibility with inherited
		/// hiding.
		/// </summary>
		internal static object GetLayerVisibilityIcon(OutlinerLayerModel layer, OutlinerIconFactory icons, OutlinerIsolateState isolateState)
		{
			var visualState = isolateState == null ? OutlinerIsolateVisualState.None : isolateState.GetLayerState(layer.Id, OutlinerIsolationMode.Visibility);
			if (visualState != OutlinerIsolateVisualState.None)
				return GetIsolateIcon(visualState, icons);
			return layer.IsCurrent ? null : icons.GetVisibilityIcon(layer.OwnVisible, layer.InheritedHidden);
		}

		/// <summary>
		/// Same precedence as visibility: an isolate state first, then no icon for the current
		/// layer, then own and inherited lock.
		/// </summary>
		internal static object GetLayerLockIcon(OutlinerLayerModel layer, OutlinerIconFactory icons, OutlinerIsolateState isolateState)
		{
			var visualState = isolateState == null ? OutlinerIsolateVisualState.None : isolateState.GetLayerState(layer.Id, OutlinerIsolationMode.Lock);
			if (visualState != OutlinerIsolateVisualState.None)
				return GetIsolateLockIcon(visualState, icons);
			return layer.IsCurrent ? null : icons.GetLockIcon(layer.OwnLocked, layer.InheritedLocked);
		}

		/// <summary>
		/// Isolate state overrides; otherwise the icon is visible when the object is not hidden,
		/// marked when a layer above hides it.
		/// </summary>
		internal static Image GetObjectVisibilityIcon(OutlinerObjectModel item, OutlinerIconFactory icons, OutlinerIsolateState isolateState)
		{
			var visualState = isolateState == null ? OutlinerIsolateVisualState.None : isolateState.GetObjectState(item.Id, OutlinerIsolationMode.Visibility);
			if (visualState != OutlinerIsolateVisualState.None)
				return GetIsolateIcon(visualState, icons);
			return icons.GetVisibilityIcon(!item.IsHidden, item.InheritedHidden);
		}

		internal static Image GetObjectLockIcon(OutlinerObjectModel item, OutlinerIconFactory icons, OutlinerIsolateState isolateState)
		{
			var visualState = isolateState == null ? OutlinerIsolateVisualState.None : isolateState.GetObjectState(item.Id, OutlinerIsolationMode.Lock);
			if (visualState != OutlinerIsolateVisualState.None)
				return GetIsolateLockIcon(visualState, icons);
			return icons.GetLockIcon(item.IsLocked, item.InheritedLocked);
		}

		/// <summary>
		/// Aggregates member visibility: null for no members; hidden when all are hidden; otherwise
		/// visible, flagged mixed when any member is hidden or inherits hiding. Example: three
		/// members with one hidden give GetVisibilityIcon(true, true).
		/// </summary>
		internal static Image GetGroupVisibilityIcon(IList<OutlinerObjectModel> members, OutlinerIconFactory icons)
		{
			if (members == null || members.Count == 0)
				return null;

			if (members.All(item => item.IsHidden))
				return icons.GetVisibilityIcon(false, false);

			var hasHiddenState = members.Any(item => item.IsHidden) || members.Any(item => item.InheritedHidden);
			return icons.GetVisibilityIcon(true, hasHiddenState);
		}

		/// <summary>
		/// A group isolate state overrides the aggregate from members.
		/// </summary>
		internal static Image GetGroupVisibilityIcon(IList<OutlinerObjectModel> members, OutlinerIconFactory icons, OutlinerIsolateState isolateState, Guid groupId)
		{
			var visualState = isolateState == null ? OutlinerIsolateVisualState.None : isolateState.GetGroupState(groupId, OutlinerIsolationMode.Visibility);
			if (visualState != OutlinerIsolateVisualState.None)
				return GetIsolateIcon(visualState, icons);
			return GetGroupVisibilityIcon(members, icons);
		}

		/// <summary>
		/// Mirrors the visibility aggregate: null for no members, locked when all are locked,
		/// otherwise unlocked and flagged when any member is locked or inherits a lock.
		/// </summary>
		internal static Image GetGroupLockIcon(IList<OutlinerObjectModel> members, OutlinerIconFactory icons)
		{
			if (members == null || members.Count == 0)
				return null;

			if (members.All(item => item.IsLocked))
				return icons.GetLockIcon(true, false);

			var hasLockedState = members.Any(item => item.IsLocked) || members.Any(item => item.InheritedLocked);
			return icons.GetLockIcon(false, hasLockedState);
		}

		/// <summary>
		/// A group isolate state for locking overrides the aggregate from members.
		/// </summary>
		internal static Image GetGroupLockIcon(IList<OutlinerObjectModel> members, OutlinerIconFactory icons, OutlinerIsolateState isolateState, Guid groupId)
		{
			var visualState = isolateState == null ? OutlinerIsolateVisualState.None : isolateState.GetGroupState(groupId, OutlinerIsolationMode.Lock);
			if (visualState != OutlinerIsolateVisualState.None)
				return GetIsolateLockIcon(visualState, icons);
			return GetGroupLockIcon(members, icons);
		}

		/// <summary>
		/// Target gets the target icon and every other state the suppressed icon; callers only
		/// reach this after ruling out None.
		/// </summary>
		internal static Image GetIsolateIcon(OutlinerIsolateVisualState state, OutlinerIconFactory icons)
		{
			return state == OutlinerIsolateVisualState.Target
				? icons.GetIsolateTargetIcon()
				: icons.GetIsolateSuppressedIcon();
		}

		internal static Image GetIsolateLockIcon(OutlinerIsolateVisualState state, OutlinerIconFactory icons)
		{
			return state == OutlinerIsolateVisualState.Target
				? icons.GetIsolateLockTargetIcon()
				: icons.GetIsolateLockSuppressedIcon();
		}

		/// <summary>
		/// Adds one expanded section row, e.g. "Parents (3)", whose count includes missing targets.
		/// Missing targets become placeholder rows with layer index -1; found ones become reference
		/// rows labelled with their layer's full path. An empty relation list adds nothing.
		/// </summary>
		private static void AddHistorySection(
			TreeGridItem objectItem,
			IEnumerable<Guid> relationIds,
			OutlinerObjectModel source,
			OutlinerHistorySectionKind sectionKind,
			string sectionName,
			IDictionary<Guid, OutlinerObjectModel> objectsById,
			IDictionary<int, OutlinerLayerModel> layersByIndex,
			OutlinerIconFactory icons)
		{
			var relations = relationIds
				.Select(id =>
				{
					OutlinerObjectModel target;
					return new { Id = id, Target = objectsById.TryGetValue(id, out target) ? target : null };
				})
				.ToList();
			if (relations.Count == 0)
				return;

			var relationshipItem = CreateRelationshipItem(null, string.Format("{0} ({1})", sectionName, relations.Count), false);
			relationshipItem.Tag = OutlinerNodeReference.ForHistorySection(source.Id, source.LayerIndex, sectionKind);
			relationshipItem.Expanded = true;
			foreach (var relation in relations)
			{
				var target = relation.Target;
				if (target == null)
				{
					// The "N" format gives 32 hex digits without hyphens, of which the first 8
					// identify the missing object.
					var missing = CreateRelationshipItem(null, string.Format(OutlinerStrings.MissingObject + " [{0}]", relation.Id.ToString("N").Substring(0, 8)), true);
					missing.Tag = OutlinerNodeReference.ForHistoryReference(relation.Id, source.Id, -1, sectionKind);
					relationshipItem.Children.Add(missing);
					continue;
				}
				OutlinerLayerModel targetLayer;
				// A target whose layer index is unknown gets an empty path, so its label falls
				// back to the plain display name.
				var path = layersByIndex.TryGetValue(target.LayerIndex, out targetLayer) ? targetLayer.FullPath : string.Empty;
				relationshipItem.Children.Add(CreateObjectReferenceItem(
					target,
					string.IsNullOrWhiteSpace(path) ? target.DisplayName : string.Format("{0}  [{1}]", target.DisplayName, path),
					icons,
					OutlinerNodeReference.ForHistoryReference(target.Id, source.Id, target.LayerIndex, sectionKind)));
			}
			objectItem.Children.Add(relationshipItem);
		}

		private static TreeGridItem CreateObjectReferenceItem(OutlinerObjectModel target, string label, OutlinerIconFactory icons, OutlinerNodeReference node)
		{
			var item = CreateRelationshipItem(icons.GetObjectIcon(target.IconKind, target.IsUnavailable), label, target.IsUnavailable);
			item.Tag = node;
			return item;
		}

		/// <summary>
		/// Only icon, name and unavailable flag are set; the provisional flag is false and every
		/// other column is null.
		/// </summary>
		private static TreeGridItem CreateRelationshipItem(object icon, string name, bool unavailable)
		{
			return CreateTreeItem(icon, name, false, null, null, null, null, null, null, null, null, null, null, null, unavailable);
		}

		/// <summary>
		/// Objects with an explicit SortOrder come first in ascending order, then the rest, with
		/// RuntimeSerialNumber breaking ties. Example: orders 5, none (serial 10), 2, none (serial
		/// 3) give 2, 5, serial 3, serial 10.
		/// </summary>
		private static IOrderedEnumerable<OutlinerObjectModel> SortObjects(IEnumerable<OutlinerObjectModel> objects)
		{
			return objects
				.OrderBy(item => item.SortOrder.HasValue ? 0 : 1)
				.ThenBy(item => item.SortOrder.GetValueOrDefault(int.MaxValue))
				.ThenBy(item => item.RuntimeSerialNumber);
		}

		/// <summary>
		/// Fills the output sets in place, so callers pass in empty sets. It handles three cases: a
		/// fast path for plain layer browsing, a content filter without search, and a search.
		/// Reveal requests and group membership are applied last.
		/// </summary>
		private static void BuildVisibleSets(
			OutlinerDocumentModel model,
			IDictionary<Guid, OutlinerLayerModel> layersById,
			IDictionary<int, OutlinerLayerModel> layersByIndex,
			IDictionary<Guid, OutlinerObjectModel> objectsById,
			OutlinerGroupHierarchy groupHierarchy,
			OutlinerViewState viewState,
			ISet<Guid> selectedObjectIds,
			ISet<Guid> includedLayerIds,
			ISet<Guid> includedObjectIds,
			ISet<Guid> includedGroupIds,
			ISet<Guid> temporaryExpandedLayerIds,
			ISet<Guid> temporaryExpandedGroupIds)
		{
			var filteredLayerIds = new HashSet<Guid>(model.Layers
				.Where(layer => viewState.LayerFilter.Matches(layer, model))
				.Select(layer => layer.Id));

			// Fast path for plain layer browsing: no objects are included at all. Filtered layers
			// and their ancestors are shown, and revealed layers and objects only add and expand
			// layer paths. AddObjectPath ignores unknown object ids.
			if (viewState.DisplayMode == OutlinerDisplayMode.LayersOnly
				&& !viewState.HasSearch
				&& !viewState.ContentFilter.IsActive)
			{
				includedLayerIds.UnionWith(filteredLayerIds);
				foreach (var layerId in filteredLayerIds)
					AddAncestors(layerId, layersById, includedLayerIds);
				foreach (var layerId in viewState.TemporarilyRevealedLayerIds)
				{
					if (layersById.ContainsKey(layerId))
						AddPathToRoot(layerId, layersById, includedLayerIds, temporaryExpandedLayerIds);
				}
				foreach (var objectId in viewState.TemporarilyRevealedObjectIds)
					AddObjectPath(objectId, objectsById, layersById, includedLayerIds, temporaryExpandedLayerIds);
				if (viewState.HasReveal)
					AddObjectPath(viewState.RevealedObjectId, objectsById, layersById, includedLayerIds, temporaryExpandedLayerIds);
				return;
			}

			// Objects qualify when their layer passes the layer filter and the content filter
			// accepts them, which may depend on the current selection.
			var filteredObjectIds = new HashSet<Guid>(model.Objects
				.Where(item => filteredLayerIds.Contains(item.LayerId)
					&& viewState.ContentFilter.MatchesObject(item, selectedObjectIds))
				.Select(item => item.Id));
			var candidateLayerIds = new HashSet<Guid>();
			var candidateObjectIds = new HashSet<Guid>();
			var candidateGroupIds = new HashSet<Guid>();
			// When layer rows are preserved, every filtered layer and object is a candidate; their
			// groups are added later from the included objects.
			if (viewState.ContentFilter.PreservesLayerRows)
			{
				candidateLayerIds.UnionWith(filteredLayerIds);
				candidateObjectIds.UnionWith(filteredObjectIds);
			}
			else
			{
				// Layers are qualified by their own star together with their sublayers.
				var matchingLayerIds = new HashSet<Guid>(model.Layers
					.Where(layer => filteredLayerIds.Contains(layer.Id) && layer.IsFavorite)
					.Select(layer => layer.Id));
				// A layer qualifies when it or any ancestor is a favorite, so a starred layer
				// brings its whole subtree along.
				foreach (var layer in model.Layers)
				{
					if (filteredLayerIds.Contains(layer.Id) && IsWithinMatchedLayerSubtree(layer.Id, matchingLayerIds, layersById))
						candidateLayerIds.Add(layer.Id);
				}

				// Objects qualify when they are favorites themselves or sit on a qualifying layer.
				candidateObjectIds.UnionWith(model.Objects
					.Where(item => filteredObjectIds.Contains(item.Id)
						&& (item.IsFavorite || candidateLayerIds.Contains(item.LayerId)))
					.Select(item => item.Id));
				foreach (var group in model.Groups.Where(item => item.IsFavorite))
				{
					var groupId = group.Id;
					// A favorite group makes its whole parent chain candidates; the visited set
					// stops a cyclic hierarchy from looping forever.
					for (var visited = new HashSet<Guid>(); groupId != Guid.Empty && visited.Add(groupId); groupId = groupHierarchy.GetParentGroupId(groupId))
						candidateGroupIds.Add(groupId);
					candidateObjectIds.UnionWith(group.MemberIds.Where(filteredObjectIds.Contains));
				}
				// Every group of a candidate object also becomes a candidate, so its slice row can
				// be projected.
				foreach (var objectId in candidateObjectIds)
				{
					OutlinerObjectModel item;
					if (objectsById.TryGetValue(objectId, out item))
						candidateGroupIds.UnionWith(item.GroupIds);
				}
			}

			// Without search, candidates are included as they are, plus layer ancestors. With
			// favorites-only or object criteria, the paths to each candidate object and group are
			// force-expanded so the matches are visible without manual opening.
			if (!viewState.HasSearch)
			{
				includedLayerIds.UnionWith(candidateLayerIds);
				includedObjectIds.UnionWith(candidateObjectIds);
				includedGroupIds.UnionWith(candidateGroupIds);
				foreach (var layerId in candidateLayerIds)
					AddAncestors(layerId, layersById, includedLayerIds);
				if (viewState.ContentFilter.FavoritesOnly || viewState.ContentFilter.HasObjectCriteria)
				{
					foreach (var objectId in candidateObjectIds)
					{
						AddObjectPath(objectId, objectsById, layersById, includedLayerIds, temporaryExpandedLayerIds);
						AddCanonicalGroupPath(objectId, groupHierarchy, temporaryExpandedGroupIds);
					}
					foreach (var groupId in candidateGroupIds)
						AddGroupPath(groupId, groupHierarchy, temporaryExpandedGroupIds);
				}
			}
			else
			{
				// With favorites-only, the layer-name search is limited to layers already
				// qualified as favorites.
				var searchableLayerIds = viewState.ContentFilter.FavoritesOnly ? candidateLayerIds : filteredLayerIds;
				var matchingLayerIds = new HashSet<Guid>(model.Layers
					.Where(layer => searchableLayerIds.Contains(layer.Id)
						&& viewState.Matches(layer.Name))
					.Select(layer => layer.Id));
				var matchingObjectIds = new HashSet<Guid>(model.Objects
					.Where(item => candidateObjectIds.Contains(item.Id)
						&& viewState.Matches(item.DisplayName))
					.Select(item => item.Id));
				// A group matching the search includes itself, expands its parent chain and turns
				// its candidate members into matches, but only when it has at least one candidate
				// member.
				foreach (var matchedGroup in model.Groups
					.Where(item => viewState.Matches(item.Name)
						&& (!viewState.ContentFilter.FavoritesOnly || candidateGroupIds.Contains(item.Id))
						&& item.MemberIds.Any(candidateObjectIds.Contains))
					.ToList())
				{
					includedGroupIds.Add(matchedGroup.Id);
					AddGroupPath(matchedGroup.Id, groupHierarchy, temporaryExpandedGroupIds);
					foreach (var memberId in matchedGroup.MemberIds)
						if (candidateObjectIds.Contains(memberId))
							matchingObjectIds.Add(memberId);
				}

				// A layer is included when it or an ancestor matched, so a matching layer brings
				// its subtree along.
				foreach (var layer in model.Layers)
				{
					if (searchableLayerIds.Contains(layer.Id)
						&& IsWithinMatchedLayerSubtree(layer.Id, matchingLayerIds, layersById))
						includedLayerIds.Add(layer.Id);
				}

				// This runs before the match paths are added below, so at this point
				// includedLayerIds holds only matched subtrees; objects on the ancestor layers
				// added later are not pulled in unless they match themselves.
				foreach (var item in model.Objects)
				{
					if (candidateObjectIds.Contains(item.Id)
						&& (matchingObjectIds.Contains(item.Id) || includedLayerIds.Contains(item.LayerId)))
						includedObjectIds.Add(item.Id);
				}

				foreach (var objectId in matchingObjectIds)
				{
					AddObjectPath(objectId, objectsById, layersById, includedLayerIds, temporaryExpandedLayerIds);
					OutlinerObjectModel item;
					if (objectsById.TryGetValue(objectId, out item))
						AddCanonicalGroupPath(item.Id, groupHierarchy, temporaryExpandedGroupIds);
				}

				// Matched layers are expanded themselves along with their ancestors, so their
				// contents show.
				foreach (var layerId in matchingLayerIds)
				{
					includedLayerIds.Add(layerId);
					AddPathToRoot(layerId, layersById, includedLayerIds, temporaryExpandedLayerIds);
				}

				// Iterates a copy because AddAncestors adds to the set being read.
				foreach (var layerId in includedLayerIds.ToList())
					AddAncestors(layerId, layersById, includedLayerIds);
			}

			// Reveals are applied after all filtering, so a revealed layer or object appears and
			// is expanded even when the filters or search excluded it. Unknown ids are ignored.
			foreach (var layerId in viewState.TemporarilyRevealedLayerIds)
			{
				if (layersById.ContainsKey(layerId))
				{
					includedLayerIds.Add(layerId);
					AddPathToRoot(layerId, layersById, includedLayerIds, temporaryExpandedLayerIds);
				}
			}

			foreach (var objectId in viewState.TemporarilyRevealedObjectIds)
			{
				if (objectsById.ContainsKey(objectId))
				{
					includedObjectIds.Add(objectId);
					AddObjectPath(objectId, objectsById, layersById, includedLayerIds, temporaryExpandedLayerIds);
					AddCanonicalGroupPath(objectId, groupHierarchy, temporaryExpandedGroupIds);
				}
			}

			if (viewState.HasReveal && objectsById.ContainsKey(viewState.RevealedObjectId))
			{
				includedObjectIds.Add(viewState.RevealedObjectId);
				AddObjectPath(viewState.RevealedObjectId, objectsById, layersById, includedLayerIds, temporaryExpandedLayerIds);
				AddCanonicalGroupPath(viewState.RevealedObjectId, groupHierarchy, temporaryExpandedGroupIds);
			}

			// Every group of an included object is included, so ProjectLayerContent can build the
			// object's group slices.
			foreach (var objectId in includedObjectIds)
			{
				OutlinerObjectModel item;
				if (objectsById.TryGetValue(objectId, out item))
				{
					foreach (var groupId in item.GroupIds)
						includedGroupIds.Add(groupId);
				}
			}
		}

		/// <summary>
		/// Includes and expands the object's layer and all its ancestors; unknown objects and
		/// objects without a layer add nothing.
		/// </summary>
		private static void AddObjectPath(
			Guid objectId,
			IDictionary<Guid, OutlinerObjectModel> objectsById,
			IDictionary<Guid, OutlinerLayerModel> layersById,
			ISet<Guid> includedLayerIds,
			ISet<Guid> temporaryExpandedLayerIds)
		{
			OutlinerObjectModel objectModel;
			if (!objectsById.TryGetValue(objectId, out objectModel) || objectModel.LayerId == Guid.Empty)
				return;

			AddPathToRoot(objectModel.LayerId, layersById, includedLayerIds, temporaryExpandedLayerIds);
		}

		/// <summary>
		/// Expands each group on the object's canonical group path, as reported by the hierarchy.
		/// </summary>
		private static void AddCanonicalGroupPath(Guid objectId, OutlinerGroupHierarchy hierarchy, ISet<Guid> expandedGroupIds)
		{
			foreach (var groupId in hierarchy.GetCanonicalGroupPath(objectId))
				expandedGroupIds.Add(groupId);
		}

		/// <summary>
		/// Expands the group and its parent chain; the visited set ends the walk on a cycle.
		/// </summary>
		private static void AddGroupPath(Guid groupId, OutlinerGroupHierarchy hierarchy, ISet<Guid> expandedGroupIds)
		{
			var current = groupId;
			for (var visited = new HashSet<Guid>(); current != Guid.Empty && visited.Add(current); current = hierarchy.GetParentGroupId(current))
				expandedGroupIds.Add(current);
		}

		/// <summary>
		/// Walks up from the layer itself; true when it or any ancestor is in the matching set.
		/// Example: with A &gt; B &gt; C and only A matching, C returns true. The walk stops at an
		/// unknown layer or a cycle.
		/// </summary>
		private static bool IsWithinMatchedLayerSubtree(Guid layerId, ISet<Guid> matchingLayerIds, IDictionary<Guid, OutlinerLayerModel> layersById)
		{
			var current = layerId;
			var visited = new HashSet<Guid>();
			while (current != Guid.Empty && visited.Add(current))
			{
				if (matchingLayerIds.Contains(current))
					return true;

				OutlinerLayerModel layer;
				if (!layersById.TryGetValue(current, out layer))
					break;
				current = layer.ParentId;
			}

			return false;
		}

		/// <summary>
		/// Includes and expands the layer itself and every ancestor. An unknown id is still added
		/// once before the lookup fails and the walk stops.
		/// </summary>
		private static void AddPathToRoot(
			Guid layerId,
			IDictionary<Guid, OutlinerLayerModel> layersById,
			ISet<Guid> includedLayerIds,
			ISet<Guid> expandedLayerIds)
		{
			var current = layerId;
			var visited = new HashSet<Guid>();
			while (current != Guid.Empty && visited.Add(current))
			{
				includedLayerIds.Add(current);
				expandedLayerIds.Add(current);

				OutlinerLayerModel layer;
				if (!layersById.TryGetValue(current, out layer))
					break;
				current = layer.ParentId;
			}
		}

		/// <summary>
		/// Includes only the ancestors, not the layer itself, and expands nothing; an unknown
		/// starting layer adds nothing.
		/// </summary>
		private static void AddAncestors(Guid layerId, IDictionary<Guid, OutlinerLayerModel> layersById, ISet<Guid> includedLayerIds)
		{
			OutlinerLayerModel layer;
			if (!layersById.TryGetValue(layerId, out layer))
				return;

			var current = layer.ParentId;
			var visited = new HashSet<Guid>();
			while (current != Guid.Empty && visited.Add(current))
			{
				includedLayerIds.Add(current);
				if (!layersById.TryGetValue(current, out layer))
					break;
				current = layer.ParentId;
			}
		}

		/// <summary>
		/// Pads the value array to at least 18 slots so later SetValue calls by named index have
		/// room even when fewer positional values are given. Unfilled slots stay null, and the
		/// selected-descendant marker starts as false.
		/// </summary>
		private static TreeGridItem CreateTreeItem(params object[] values)
		{
			var vals = new object[Math.Max(values.Length, 18)];
			Array.Copy(values, vals, values.Length);
			vals[OutlinerValueIndex.ContainsSelectedDescendant] = false;
			return new TreeGridItem(vals);
		}
	}

}
