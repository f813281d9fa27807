/*
 * Plain mutable data carriers for the outliner: layers, objects, block definitions with their
 * components, groups, and per-object history links. OutlinerDocumentModel indexes them by Id and
 * Index and, when replacing layer objects, checks object GroupIds against group MemberIds. The few
 * computed properties only derive flags from stored ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ObjectManager.Outliner;

internal sealed class OutlinerLayerModel
{
    public Guid Id { get; set; }

    public int Index { get; set; }

    /// <summary>
    /// Guid.Empty marks a root layer, and child-layer lists are keyed by this value.
    /// </summary>
    public Guid ParentId { get; set; }

    public string Name { get; set; }

    public string FullPath { get; set; }

    public bool DefaultExpanded { get; set; }

    public bool IsCurrent { get; set; }

    /// <summary>
    /// False marks a layer whose objects are deferred; building the document model then leaves
    /// TopLevelObjectCount unchanged.
    /// </summary>
    public bool ObjectsLoaded { get; set; } = true;

    /// <summary>
    /// Stays -1 until something assigns a count, which is the case for a layer built unloaded
    /// unless a later add or replacement sets it.
    /// </summary>
    public int TopLevelObjectCount { get; set; } = -1;

    public bool HasDeferredObjects => !ObjectsLoaded;

    public bool OwnVisible { get; set; }

    public bool OwnLocked { get; set; }

    public bool InheritedHidden { get; set; }

    public bool InheritedLocked { get; set; }

    /// <summary>
    /// Only inherited state counts here; OwnVisible and OwnLocked do not make the layer
    /// unavailable.
    /// </summary>
    public bool IsUnavailable => InheritedHidden || InheritedLocked;

    public Color Color { get; set; }

    public bool HasMaterial { get; set; }

    public string LinetypeName { get; set; }

    public Color PlotColor { get; set; }

    public string PlotWeightName { get; set; }

    public bool HasCustomSectionStyle { get; set; }

    public bool NewDetailVisible { get; set; }

    public bool ModelVisible { get; set; }

    public bool IsFavorite { get; set; }

    public bool CanEditFavorite { get; set; } = true;

}

internal sealed class OutlinerObjectModel
{
    public Guid Id { get; set; }

    public uint RuntimeSerialNumber { get; set; }

    public int LayerIndex { get; set; }

    /// <summary>
    /// Per-layer object lists and layer replacement both select objects by this Id, not by
    /// LayerIndex.
    /// </summary>
    public Guid LayerId { get; set; }

    public Guid BlockDefinitionId { get; set; }

    public int? SortOrder { get; set; }

    public string DisplayName { get; set; }

    public OutlinerResolvedNameKind NameKind { get; set; }

    public bool IsProvisional { get; set; }

    public bool IsUserNamed { get; set; }

    public OutlinerIconKind IconKind { get; set; }

    public bool IsHidden { get; set; }

    public bool IsLocked { get; set; }

    public bool IsReference { get; set; }

    public bool InheritedHidden { get; set; }

    public bool InheritedLocked { get; set; }

    /// <summary>
    /// Any one of the own, reference or inherited flags makes the object unavailable.
    /// </summary>
    public bool IsUnavailable => IsHidden || IsLocked || IsReference || InheritedHidden || InheritedLocked;

    public bool IsFavorite { get; set; }

    public bool CanEditFavorite { get; set; } = true;

    /// <summary>
    /// Must mirror the MemberIds of the listed groups; layer replacement rejects captures where the
    /// two disagree.
    /// </summary>
    public IList<Guid> GroupIds { get; set; } = new List<Guid>();
}

internal sealed class OutlinerBlockDefinitionModel
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public IList<OutlinerBlockComponentModel> Components { get; set; } =
        new List<OutlinerBlockComponentModel>();
}

internal sealed class OutlinerBlockComponentModel
{
    public Guid ObjectId { get; set; }

    public int Index { get; set; }

    public int LayerIndex { get; set; }

    public string LayerPath { get; set; }

    public string DisplayName { get; set; }

    public OutlinerIconKind IconKind { get; set; }
}

internal sealed class OutlinerGroupModel
{
    public Guid Id { get; set; }

    public int Index { get; set; }

    public string Name { get; set; }

    public bool IsFavorite { get; set; }

    public bool CanEditFavorite { get; set; } = true;

    /// <summary>
    /// Their Count is summed into the document's GroupMembershipCount.
    /// </summary>
    public IList<Guid> MemberIds { get; set; } = new List<Guid>();
}

internal sealed class OutlinerHistoryModel
{
    public Guid ObjectId { get; set; }

    public IList<Guid> ParentIds { get; set; } = new List<Guid>();

    public IList<Guid> ChildIds { get; set; } = new List<Guid>();

    /// <summary>
    /// True when the object has at least one parent or child link.
    /// </summary>
    public bool HasRelations => ParentIds.Count > 0 || ChildIds.Count > 0;
}
