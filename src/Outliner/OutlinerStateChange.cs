/*
 * Collects the dirty scope of a change as flags plus sets of layer, object and group ids. The Add
 * methods set the matching flag, union the non-empty ids into a set and return the same instance
 * for chaining. Merge folds several changes into one, and Clear resets an instance for reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner;

/// <summary>
/// Describes the dirty scope of one logical Object Outliner state transition. A
/// caller that knows only that "something changed" may leave all collections empty;
/// the controller then projects every object once. An explicit empty collection inside
/// a known-changed scope means "no objects in that category", not "unknown".
/// </summary>
internal sealed class OutlinerStateChange : EventArgs
{
    public bool CurrentLayerChanged { get; set; }
    /// <summary>
    /// Private setter: changed only through AddLayers, Merge or Clear.
    /// </summary>
    public bool LayerStateChanged { get; private set; }
    public bool LayerPropertiesChanged { get; private set; }
    public bool IsolateChanged { get; set; }
    public bool FavoritesChanged { get; private set; }

    public ISet<Guid> LayerIds { get; } = new HashSet<Guid>();
    public ISet<Guid> ObjectIds { get; } = new HashSet<Guid>();
    public ISet<Guid> GroupIds { get; } = new HashSet<Guid>();

    /// <summary>
    /// LayerIds is not read here. The Add methods that fill it also set a layer flag, but ids added
    /// straight to the public set leave IsEmpty true.
    /// </summary>
    public bool IsEmpty => !CurrentLayerChanged
        && !LayerStateChanged
        && !LayerPropertiesChanged
        && !IsolateChanged
        && !FavoritesChanged
        && ObjectIds.Count == 0
        && GroupIds.Count == 0;

    public OutlinerStateChange AddLayers(IEnumerable<Guid> layerIds)
    {
        // The flag is set even when layerIds is null or empty, or holds only Guid.Empty.
        LayerStateChanged = true;
        LayerIds.UnionWith((layerIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        return this;
    }

    public OutlinerStateChange AddLayerProperties(IEnumerable<Guid> layerIds)
    {
        LayerPropertiesChanged = true;
        LayerIds.UnionWith((layerIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        return this;
    }

    /// <summary>
    /// Sets no flag, so a call with only empty ids leaves IsEmpty true.
    /// </summary>
    public OutlinerStateChange AddObjects(IEnumerable<Guid> objectIds)
    {
        ObjectIds.UnionWith((objectIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        return this;
    }

    /// <summary>
    /// A favorite layer also counts as a layer-property change, so both FavoritesChanged and
    /// LayerPropertiesChanged end up set.
    /// </summary>
    public OutlinerStateChange AddFavoriteLayers(IEnumerable<Guid> layerIds)
    {
        FavoritesChanged = true;
        return AddLayerProperties(layerIds);
    }

    public OutlinerStateChange AddFavoriteObjects(IEnumerable<Guid> objectIds)
    {
        FavoritesChanged = true;
        return AddObjects(objectIds);
    }

    public OutlinerStateChange AddFavoriteGroups(IEnumerable<Guid> groupIds)
    {
        FavoritesChanged = true;
        GroupIds.UnionWith((groupIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty));
        return this;
    }

    public void Merge(OutlinerStateChange other)
    {
        if (other is null)
        {
            return;
        }
        // Flags combine by OR and id sets by union; other is read and not changed.
        CurrentLayerChanged |= other.CurrentLayerChanged;
        LayerStateChanged |= other.LayerStateChanged;
        LayerPropertiesChanged |= other.LayerPropertiesChanged;
        IsolateChanged |= other.IsolateChanged;
        FavoritesChanged |= other.FavoritesChanged;
        LayerIds.UnionWith(other.LayerIds);
        ObjectIds.UnionWith(other.ObjectIds);
        GroupIds.UnionWith(other.GroupIds);
    }

    public void Clear()
    {
        // Resets every flag and set, so IsEmpty is true afterwards.
        CurrentLayerChanged = false;
        LayerStateChanged = false;
        LayerPropertiesChanged = false;
        IsolateChanged = false;
        FavoritesChanged = false;
        LayerIds.Clear();
        ObjectIds.Clear();
        GroupIds.Clear();
    }
}
