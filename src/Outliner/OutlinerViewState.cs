/*
 * Holds the outliner's search text, layer and content filters, display mode, history setting and
 * the ids revealed past those filters. Search text is normalized on assignment, and Matches
 * normalizes each candidate the same way before a substring test, so both sides are compared in
 * one form.
 */
using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace ObjectManager.Outliner;

internal sealed class OutlinerViewState
{
    /// <summary>
    /// Always stored normalized, and empty means no search.
    /// </summary>
    private string _normalizedSearchText = string.Empty;

    public OutlinerViewState()
    {
        LayerFilter = new OutlinerLayerFilterState();
        ContentFilter = new OutlinerContentFilterState();
        TemporarilyRevealedLayerIds = new HashSet<Guid>();
        TemporarilyRevealedObjectIds = new HashSet<Guid>();
        CompactHistory = true;
    }

    public string SearchText
    {
        get => _normalizedSearchText;
        // For example "  wall " is stored as "WALL", while null or whitespace becomes empty and
        // turns the search off.
        set => _normalizedSearchText = Normalize(value);
    }

    public bool HasSearch => _normalizedSearchText.Length > 0;

    public OutlinerLayerFilterState LayerFilter { get; }

    public OutlinerContentFilterState ContentFilter { get; }

    public OutlinerDisplayMode DisplayMode { get; set; }

    public bool CompactHistory { get; set; }

    public ISet<Guid> TemporarilyRevealedLayerIds { get; }

    public ISet<Guid> TemporarilyRevealedObjectIds { get; }

    public bool HasLayerFilter => LayerFilter.IsActive;

    public bool HasContentFilter => ContentFilter.IsActive;

    public bool HasFilters => HasLayerFilter || HasContentFilter;

    public bool HasDiscoveryState => HasSearch || HasFilters;

    public bool HasTemporaryFilterReveal => TemporarilyRevealedLayerIds.Count > 0 || TemporarilyRevealedObjectIds.Count > 0;

    public Guid RevealedObjectId { get; set; }

    /// <summary>
    /// Guid.Empty serves as the "nothing revealed" value.
    /// </summary>
    public bool HasReveal => RevealedObjectId != Guid.Empty;

    public void ClearReveal() => RevealedObjectId = Guid.Empty;

    public void ClearTemporaryFilterReveal()
    {
        TemporarilyRevealedLayerIds.Clear();
        TemporarilyRevealedObjectIds.Clear();
    }

    /// <summary>
    /// With no search every value matches, null included, so "wall" matches "Outer Wall".
    /// </summary>
    public bool Matches(string? value) =>
        !HasSearch || Normalize(value).Contains(_normalizedSearchText);

    /// <summary>
    /// FormKC folds compatibility characters such as full-width letters before invariant
    /// upper-casing, which makes matching case-insensitive.
    /// </summary>
    private static string Normalize(string? value) =>
        string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
}
