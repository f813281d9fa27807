/*
 * Checks OutlinerStructureChange, which collects what changed in a document: kinds as flags,
 * object ids, layer and group indices, added layer indices, and full-refresh and group-impact
 * flags. The Add methods chain and drop empty ids and negative indices. Merge unions two changes,
 * Clone copies one and Clear empties it.
 */
using ObjectManager.Outliner;
using Xunit;
using static ObjectManager.Tests.ModelFactory;

namespace ObjectManager.Tests;

public class OutlinerStructureChangeTests
{
    [Fact]
    public void AddsAccumulateKindsAndDropEmptyIdsAndNegativeIndices()
    {
        Guid id = Id(1);
        // The empty id and -1, -3 and -2 are dropped, but the other indices passed with them are
        // kept, and the added layer 6 also lands in LayerIndices.
        var change = new OutlinerStructureChange()
            .AddObject(OutlinerStructureChangeKind.ObjectAdded, Guid.Empty, new[] { 2, -1 }, null)
            .AddObject(OutlinerStructureChangeKind.ObjectDeleted, id, null, new[] { -3, 4 })
            .AddLayers(OutlinerStructureChangeKind.LayerTable, new[] { -1, 5 })
            .AddLayerAddition(-2)
            .AddLayerAddition(6);

        Assert.Equal(new[] { id }, change.ObjectIds);
        Assert.Equal(new[] { 2, 5, 6 }, change.LayerIndices.OrderBy(index => index));
        Assert.Equal(new[] { 6 }, change.AddedLayerIndices);
        Assert.Equal(new[] { 4 }, change.GroupIndices);
        Assert.Equal("ObjectAdded, ObjectDeleted, LayerTable", change.Cause);
        // Group indices alone do not set group impact. MarkGroupImpact sets it and adds its valid
        // indices.
        Assert.False(change.HasGroupImpact);
        Assert.False(change.RequiresFullRefresh);

        change.MarkGroupImpact(new[] { 7, -1 });
        Assert.True(change.HasGroupImpact);
        Assert.Equal(new[] { 4, 7 }, change.GroupIndices.OrderBy(index => index));
    }

    [Fact]
    public void EmptinessLooksAtKindsAndItemsButNotFlags()
    {
        // ForceFull with None sets the full-refresh flag but records no kind, so the change still
        // counts as empty and its cause is "unknown".
        var kindless = new OutlinerStructureChange().ForceFull(OutlinerStructureChangeKind.None);
        Assert.True(kindless.IsEmpty);
        Assert.True(kindless.RequiresFullRefresh);
        Assert.Equal("unknown", kindless.Cause);

        // AddLayerAddition records the LayerTable kind even when it drops a negative index, so the
        // change is not empty. An id with kind None is enough on its own.
        Assert.False(new OutlinerStructureChange().AddLayerAddition(-1).IsEmpty);
        Assert.False(new OutlinerStructureChange().AddObject(OutlinerStructureChangeKind.None, Id(1), null, null).IsEmpty);

        var full = OutlinerStructureChange.Full();
        Assert.Equal(OutlinerStructureChangeKind.ExplicitFull, full.Kinds);
        Assert.True(full.RequiresFullRefresh);
        Assert.False(full.IsEmpty);
    }

    [Fact]
    public void MergeUnionsEverythingAndCloneAndClearDetach()
    {
        var target = new OutlinerStructureChange().AddObject(OutlinerStructureChangeKind.ObjectAdded, Id(1), new[] { 1 }, null);
        var other = new OutlinerStructureChange()
            .AddObject(OutlinerStructureChangeKind.History, Id(2), null, new[] { 3 }, groupImpact: true)
            .AddLayerAddition(4)
            .ForceFull(OutlinerStructureChangeKind.GroupTable);

        target.Merge(other);
        // Merging the same change twice, or merging null, adds nothing further: sets and flags are
        // unioned.
        target.Merge(other);
        target.Merge(null);

        // LayerTable comes from other's AddLayerAddition and GroupTable from its ForceFull.
        var expectedKinds = OutlinerStructureChangeKind.ObjectAdded | OutlinerStructureChangeKind.History |
                            OutlinerStructureChangeKind.LayerTable | OutlinerStructureChangeKind.GroupTable;
        Assert.Equal(expectedKinds, target.Kinds);
        Assert.True(target.RequiresFullRefresh);
        Assert.True(target.HasGroupImpact);
        Assert.Equal(new[] { Id(1), Id(2) }, target.ObjectIds.OrderBy(id => id));
        Assert.Equal(new[] { 1, 4 }, target.LayerIndices.OrderBy(index => index));
        Assert.Equal(new[] { 3 }, target.GroupIndices);
        Assert.Equal(new[] { 4 }, target.AddedLayerIndices);

        // The clone keeps its data after target is cleared, so the two do not share collections.
        var clone = target.Clone();
        target.Clear();
        Assert.True(target.IsEmpty);
        Assert.False(target.RequiresFullRefresh || target.HasGroupImpact);
        Assert.Empty(target.AddedLayerIndices);
        Assert.Equal(expectedKinds, clone.Kinds);
        Assert.True(clone.RequiresFullRefresh && clone.HasGroupImpact);
        Assert.Equal(2, clone.ObjectIds.Count);
        Assert.Equal(new[] { 4 }, clone.AddedLayerIndices);
    }
}
