/*
 * Defines the fixed value sets that outliner code shares, namely node kinds, filters, display and
 * isolation modes, refresh stages, name kinds and structure change flags, plus the positions of
 * each row's values. Their numbers are set explicitly, so reordering members does not change what
 * a stored or compared value means.
 */
namespace ObjectManager.Outliner;

using Eto.Drawing;

internal enum DerivedNamingRelationshipKind
{
    Difference = 0,
    Union = 1,
    Intersection = 2,
}

internal enum DerivedNamingSourceRule
{
    SinglePrimary = 0,
    SingleNamedInput = 1,
}

internal enum OutlinerCommandInputStatus
{
    Inactive = 0,
    Rejected = 1,
    Dispatched = 2,
}

internal enum OutlinerDisplayMode
{
    All = 0,
    Structure = 1,
    LayersOnly = 2,
}

internal enum OutlinerDropPlacement
{
    Over = 0,
    Before = 1,
    After = 2,
    Append = 3,
}

internal enum OutlinerHistorySectionKind
{
    None = 0,
    Parents = 1,
    Children = 2,
}

internal enum OutlinerIconKind
{
    Point = 0,
    PointCloud = 1,
    Curve = 2,
    Surface = 3,
    Polysurface = 4,
    Extrusion = 5,
    Mesh = 6,
    SubD = 7,
    Block = 8,
    Annotation = 9,
    Light = 10,
    Hatch = 11,
    Other = 12,
}

internal enum OutlinerIsolateTargetKind
{
    None = 0,
    Layer = 1,
    Group = 2,
    Object = 3,
}

internal enum OutlinerIsolateVisualState
{
    None = 0,
    Target = 1,
    Suppressed = 2,
}

internal enum OutlinerIsolationMode
{
    None = 0,
    Visibility = 1,
    Lock = 2,
}

internal enum OutlinerLayerOccupancyFilter
{
    All = 0,
    WithObjects = 1,
    Empty = 2,
}

internal enum OutlinerLayerScopeMode
{
    All = 0,
    CurrentLayerTree = 1,
    SelectedLayerTrees = 2,
}

internal enum OutlinerLayerVisibilityFilter
{
    All = 0,
    On = 1,
    Off = 2,
}

internal enum OutlinerLockFilter
{
    All = 0,
    Unlocked = 1,
    Locked = 2,
}

/// <summary>
/// It has no zero member, so a default value of this type matches neither named ownership.
/// </summary>
internal enum OutlinerNameOwnership
{
    ManagedAlias = 1,
    UserDerivedNative = 2,
}

internal enum OutlinerNodeKind
{
    Layer = 0,
    Object = 1,
    GroupSlice = 2,
    GroupMemberReference = 3,
    HistorySection = 4,
    HistoryReference = 5,
    BlockDefinitionComponent = 6,
    DeferredLayerObjects = 7,
}

internal enum OutlinerRefreshStage
{
    ObjectCount = 0,
    Layers = 1,
    ObjectEnumeration = 2,
    ObjectPresentation = 3,
    Groups = 4,
    History = 5,
    Maintenance = 6,
    Projection = 7,
    DataStore = 8,
    Selection = 9,
    CustomCells = 10,
    SelectedRows = 11,
    Invalidate = 12,
    /// <summary>
    /// Count follows the thirteen stages numbered 0 through 12, so it equals the number of stages
    /// and can size a per-stage array.
    /// </summary>
    Count = 13,
}

internal enum OutlinerResolvedNameKind
{
    None = 0,
    Ephemeral = 1,
    ManagedAlias = 2,
    UserNative = 3,
    UserDerivedNative = 4,
}

/// <summary>
/// Each member is its own power of two, so members can be combined; for example ObjectAdded |
/// LayerTable is 65, and None (0) means no change.
/// </summary>
[Flags]
internal enum OutlinerStructureChangeKind
{
    None = 0,
    ObjectAdded = 1,
    ObjectDeleted = 2,
    ObjectUndeleted = 4,
    ObjectPurged = 8,
    ObjectReplaced = 16,
    ObjectAttributes = 32,
    LayerTable = 64,
    GroupTable = 128,
    InstanceDefinition = 256,
    History = 512,
    /// <summary>
    /// ExplicitFull and Unknown stay separate bits, so code can tell a requested full rebuild from
    /// an unclassified change.
    /// </summary>
    ExplicitFull = 1024,
    Unknown = 2048,
    FilterChanged = 4096,
    SortChanged = 8192,
}

/// <summary>
/// Column positions of the values held for each outliner row.
/// </summary>
internal static class OutlinerValueIndex
{
    /// <summary>
    /// Positions run without gaps from 0 to 17, so a row needs eighteen value slots to hold every
    /// one of them.
    /// </summary>
    public const int Icon = 0;
    public const int Name = 1;
    public const int IsProvisionalName = 2;
    public const int Current = 3;
    public const int Visibility = 4;
    public const int Lock = 5;
    public const int Color = 6;
    public const int Material = 7;
    public const int Linetype = 8;
    public const int PlotColor = 9;
    public const int PlotWeight = 10;
    public const int SectionStyle = 11;
    public const int NewDetailVisibility = 12;
    public const int ModelVisibility = 13;
    public const int IsUnavailable = 14;
    public const int ContainsSelectedDescendant = 15;
    public const int Favorite = 16;
    /// <summary>
    /// Visible object count, shown in the Count column.
    /// </summary>
    public const int Count = 17;
}
