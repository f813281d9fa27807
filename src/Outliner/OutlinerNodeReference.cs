using System;

namespace ObjectManager.Outliner;

/// <summary>
/// Identifies one tree row: its kind, the Rhino id it stands for and the container that owns it.
/// </summary>
internal sealed class OutlinerNodeReference
{
    private OutlinerNodeReference(OutlinerNodeKind kind, Guid id, Guid ownerId, int nativeIndex, int layerIndex)
    {
        Kind = kind;
        Id = id;
        OwnerId = ownerId;
        NativeIndex = nativeIndex;
        LayerIndex = layerIndex;
    }

    public OutlinerNodeKind Kind { get; }

    public Guid Id { get; }

    /// <summary>
    /// Layer id for a group slice, group id for a member reference, container group id for an
    /// object, source object id for History rows and instance id for a block component.
    /// </summary>
    public Guid OwnerId { get; }

    /// <summary>
    /// Rhino group index for group rows, layer index for layers, component index for block
    /// components; -1 otherwise.
    /// </summary>
    public int NativeIndex { get; }

    public int LayerIndex { get; }

    /// <summary>
    /// The single full row of a layer or object; other rows only point at it.
    /// </summary>
    public bool IsCanonical => Kind == OutlinerNodeKind.Layer || Kind == OutlinerNodeKind.Object;

    public bool IsObjectReference =>
        Kind == OutlinerNodeKind.GroupMemberReference || Kind == OutlinerNodeKind.HistoryReference;

    public bool IsReadOnlyRelationship =>
        Kind == OutlinerNodeKind.HistorySection ||
        Kind == OutlinerNodeKind.HistoryReference ||
        Kind == OutlinerNodeKind.BlockDefinitionComponent;

    public static OutlinerNodeReference ForLayer(Guid layerId, int layerIndex) =>
        new OutlinerNodeReference(OutlinerNodeKind.Layer, layerId, Guid.Empty, layerIndex, layerIndex);

    public static OutlinerNodeReference ForDeferredLayerObjects(Guid layerId, int layerIndex) =>
        new OutlinerNodeReference(OutlinerNodeKind.DeferredLayerObjects, layerId, Guid.Empty, layerIndex, layerIndex);

    public static OutlinerNodeReference ForGroupSlice(Guid groupId, Guid layerId, int layerIndex, int groupIndex) =>
        new OutlinerNodeReference(OutlinerNodeKind.GroupSlice, groupId, layerId, groupIndex, layerIndex);

    public static OutlinerNodeReference ForGroupMemberReference(Guid objectId, Guid groupId, int layerIndex, int groupIndex) =>
        new OutlinerNodeReference(OutlinerNodeKind.GroupMemberReference, objectId, groupId, groupIndex, layerIndex);

    public static OutlinerNodeReference ForObject(Guid objectId, int layerIndex, Guid containerGroupId) =>
        new OutlinerNodeReference(OutlinerNodeKind.Object, objectId, containerGroupId, -1, layerIndex);

    public static OutlinerNodeReference ForBlockDefinitionComponent(Guid componentObjectId, Guid instanceId, int layerIndex, int componentIndex) =>
        new OutlinerNodeReference(OutlinerNodeKind.BlockDefinitionComponent, componentObjectId, instanceId, componentIndex, layerIndex);

    public static OutlinerNodeReference ForHistorySection(Guid sourceId, int layerIndex, OutlinerHistorySectionKind section) =>
        new OutlinerNodeReference(OutlinerNodeKind.HistorySection, sourceId, sourceId, -1, layerIndex);

    public static OutlinerNodeReference ForHistoryReference(Guid targetId, Guid sourceId, int layerIndex, OutlinerHistorySectionKind section) =>
        new OutlinerNodeReference(OutlinerNodeKind.HistoryReference, targetId, sourceId, -1, layerIndex);
}
