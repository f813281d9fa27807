/*
 * Builds small outliner models for the rule tests. The Layer, Object and Group helpers set only
 * the fields the tests read. Document wraps them in an OutlinerDocumentModel and puts empty
 * collections in place of any omitted objects, groups or history.
 */
using ObjectManager.Outliner;

namespace ObjectManager.Tests;

internal static class ModelFactory
{
    /// <summary>
    /// Only the first field varies with n, so distinct n give distinct ids.
    /// </summary>
    public static Guid Id(int n) => new Guid(n, 0, 0, new byte[8]);

    public static OutlinerLayerModel Layer(Guid id, int index, Guid parentId = default) =>
        new() { Id = id, Index = index, ParentId = parentId };

    public static OutlinerObjectModel Object(Guid id, Guid layerId, params Guid[] groupIds) =>
        new() { Id = id, LayerId = layerId, GroupIds = groupIds.ToList() };

    public static OutlinerGroupModel Group(Guid id, int index, params Guid[] memberIds) =>
        new() { Id = id, Index = index, MemberIds = memberIds.ToList() };

    public static OutlinerDocumentModel Document(
        IEnumerable<OutlinerLayerModel> layers,
        IEnumerable<OutlinerObjectModel> objects = null,
        IEnumerable<OutlinerGroupModel> groups = null,
        IDictionary<Guid, OutlinerHistoryModel> history = null) =>
        new(layers.ToList(),
            (objects ?? Enumerable.Empty<OutlinerObjectModel>()).ToList(),
            (groups ?? Enumerable.Empty<OutlinerGroupModel>()).ToList(),
            history ?? new Dictionary<Guid, OutlinerHistoryModel>());
}
