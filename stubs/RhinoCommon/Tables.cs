// Stand-in for the host program's RhinoCommon API: the document tables of Rhino.DocObjects.Tables (objects,
// layers, groups, block definitions, linetypes, views) and their event arguments. Each table works on the
// document's Rhino3dm File3dm, records the reverse of each change for undo and raises RhinoDoc's events.
// Deleted layers and groups stay in the model (so indices stay put and undo can bring them back) and are
// left out when the document is written.
using System.Collections;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    readonly RhinoDoc _doc;
    readonly List<RhinoObject> _objects = new();
    readonly Dictionary<Guid, RhinoObject> _byId = new();

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    internal IEnumerable<RhinoObject> AllObjects => _objects;

    internal void Load()
    {
        foreach (var item in _doc.Model.Objects)   // (not ToList: the table's CopyTo gives nulls)
            Register(RhinoObject.Create(_doc, item.Geometry.Duplicate(), item.Attributes.Duplicate()));
    }

    internal void Register(RhinoObject o)
    {
        _objects.Add(o);
        _byId[o.Id] = o;
    }

    public RhinoDoc Document => _doc;
    public int Count => _objects.Count(o => !o.Deleted && !o.IsInstanceDefinitionGeometry);
    public int HistoryRecordCount => _doc.History.Keys.Count(id => FindId(id) != null);
    public RhinoObject FindId(Guid objectId) => _byId.TryGetValue(objectId, out var o) && !o.Deleted ? o : null;
    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => _objects.Where(settings.Matches).ToList();
    public int ObjectCount(ObjectEnumeratorSettings settings) => _objects.Count(settings.Matches);

    /// <summary>
    /// The includeGrips argument is ignored and grip objects are never modelled, so it has no
    /// effect in this stub; in Rhino, passing true also returns selected grip objects.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
        _objects.Where(o => o.Selected && (includeLights || o.ObjectType != ObjectType.Light)).ToList();

    public RhinoObject[] FindByLayer(Layer layer) =>
        layer == null ? Array.Empty<RhinoObject>() : _objects.Where(o => !o.Deleted && !o.IsInstanceDefinitionGeometry && o.StoredAttributes.LayerIndex == layer.Index).ToArray();

    public IEnumerator<RhinoObject> GetEnumerator() => GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true }).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal bool AnyOnLayer(int layerIndex) => _objects.Any(o => !o.Deleted && o.StoredAttributes.LayerIndex == layerIndex);
    internal RhinoObject[] GroupMembers(int groupIndex) => _objects.Where(o => !o.Deleted && o.StoredAttributes.IsInGroup(groupIndex)).ToArray();

    public Guid Add(GeometryBase geometry) => Add(geometry, null);
    public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => AddObject(geometry, attributes, null)?.Id ?? Guid.Empty;

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform) => AddInstanceObject(instanceDefinitionIndex, instanceXform, null);

    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) =>
        _doc.InstanceDefinitions[instanceDefinitionIndex] is { } idef ? Add(new InstanceReferenceGeometry(idef.Id, instanceXform), attributes) : Guid.Empty;

    /// <summary>Adds a copy of the geometry; with no attributes the object goes on the current layer. A History record may come with it.</summary>
    internal RhinoObject AddObject(GeometryBase geometry, ObjectAttributes attributes, Guid[] historyParents)
    {
        if (geometry == null)
            return null;
        var a = attributes == null ? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex } : UserDictionaries.Copy(attributes);
        if (a.ObjectId == Guid.Empty || _byId.ContainsKey(a.ObjectId))
            a.ObjectId = Guid.NewGuid();
        if (_doc.Layers.Live(a.LayerIndex) == null)
            a.LayerIndex = _doc.Layers.CurrentLayerIndex;
        if (a.Mode == ObjectMode.InstanceDefinitionObject)
            a.Mode = ObjectMode.Normal;
        var o = RhinoObject.Create(_doc, geometry.Duplicate(), a);
        Register(o);
        if (historyParents != null)
            _doc.History[o.Id] = historyParents;
        Insert(o, RhinoDoc.ObjectEvent.Added);
        return o;
    }

    /// <summary>The model keeps what the object holds (a deleted object is out of the model).</summary>
    void Store(RhinoObject o)
    {
        UserDictionaries.Flush(o.StoredAttributes);
        _doc.Model.Objects.Delete(o.Id);
        if (!o.Deleted)
            _doc.Model.Objects.Add(o.StoredGeometry, o.StoredAttributes);
    }

    void Insert(RhinoObject o, RhinoDoc.ObjectEvent kind)
    {
        o.Deleted = false;
        Store(o);
        _doc.Changed(() => Remove(o));
        _doc.RaiseObjectEvent(kind, o);
    }

    void Remove(RhinoObject o)
    {
        SetSelected(o, false);
        o.Deleted = true;
        Store(o);
        _doc.Changed(() => Insert(o, RhinoDoc.ObjectEvent.Undeleted));
        _doc.RaiseObjectEvent(RhinoDoc.ObjectEvent.Deleted, o);
    }

    public bool Delete(Guid objectId, bool quiet) => Delete(FindId(objectId), quiet, false);
    public bool Delete(RhinoObject obj, bool quiet) => Delete(obj, quiet, false);

    /// <summary>Without ignoreModes, hidden and locked objects and objects on off or locked layers are kept.</summary>
    public bool Delete(RhinoObject obj, bool quiet, bool ignoreModes)
    {
        if (obj == null || obj.Deleted || obj.Document != _doc || obj.IsInstanceDefinitionGeometry || (!ignoreModes && !obj.IsSelectable(true, false, false, false)))
            return false;
        Remove(obj);
        return true;
    }

    public Guid Duplicate(RhinoObject source)
    {
        if (source == null || source.Deleted)
            return Guid.Empty;
        var attributes = UserDictionaries.Copy(source.StoredAttributes);
        attributes.ObjectId = Guid.Empty;
        return AddObject(source.StoredGeometry, attributes, null)?.Id ?? Guid.Empty;
    }

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet) => ModifyAttributes(FindId(objectId), newAttributes, quiet);

    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
        if (obj == null || obj.Deleted || obj.Document != _doc || newAttributes == null || _doc.Layers.Live(newAttributes.LayerIndex) == null)
            return false;
        var attributes = UserDictionaries.Copy(newAttributes);
        attributes.ObjectId = obj.Id;
        if (obj.IsInstanceDefinitionGeometry)
            attributes.Mode = ObjectMode.InstanceDefinitionObject;
        SetAttributes(obj, attributes);
        return true;
    }

    internal void SetAttributes(RhinoObject o, ObjectAttributes attributes)
    {
        var old = o.StoredAttributes;
        if (attributes.Mode != ObjectMode.Normal)
            SetSelected(o, false);
        o.StoredAttributes = attributes;
        Store(o);
        _doc.Changed(() => SetAttributes(o, old));
        _doc.RaiseModifyAttributes(o, UserDictionaries.Copy(old), UserDictionaries.Copy(attributes));
    }

    internal void Edit(RhinoObject o, Action<ObjectAttributes> edit)
    {
        var attributes = UserDictionaries.Copy(o.StoredAttributes);
        edit(attributes);
        SetAttributes(o, attributes);
    }

    // The second parameter is named as the plug-in's callers name it.
    public bool Hide(Guid objectId, bool quiet) => SetMode(objectId, ObjectMode.Normal, ObjectMode.Hidden);
    /// <summary>
    /// Show, Lock and Unlock ignore their bool argument, as Hide does, and change only the object's
    /// own mode. In Rhino that argument is ignoreLayerMode and lets the call act on an object whose
    /// layer is off or locked.
    /// </summary>
    public bool Show(Guid objectId, bool quiet) => SetMode(objectId, ObjectMode.Hidden, ObjectMode.Normal);
    public bool Lock(Guid objectId, bool quiet) => SetMode(objectId, ObjectMode.Normal, ObjectMode.Locked);
    public bool Unlock(Guid objectId, bool quiet) => SetMode(objectId, ObjectMode.Locked, ObjectMode.Normal);

    bool SetMode(Guid objectId, ObjectMode from, ObjectMode to)
    {
        var o = FindId(objectId);
        if (o == null || o.StoredAttributes.Mode != from)
            return false;
        Edit(o, a => a.Mode = to);
        return true;
    }

    public bool Select(Guid objectId) => FindId(objectId)?.Select(true) == 1;
    public bool Select(Guid objectId, bool select) => FindId(objectId) is { } o && o.Select(select) == (select ? 1 : 0);

    public int UnselectAll()
    {
        var selected = _objects.Where(o => o.Selected).ToList();
        foreach (var o in selected)
            SetSelected(o, false, raise: false);
        if (selected.Count > 0)
            _doc.RaiseDeselectAll(selected.Count);
        return selected.Count;
    }

    /// <summary>Selection state; an object selected while a host command waits in its getter is picked by that getter.</summary>
    internal bool SetSelected(RhinoObject o, bool on, bool raise = true)
    {
        if (o.Selected == on || (on && !o.IsSelectable(true, false, false, false)))
            return false;
        o.Selected = on;
        if (_doc.Waiting?.Getter is { } getter)
        {
            if (on)
                getter.TryAdd(o);
            else
                getter.Remove(o);
        }
        if (raise)
            _doc.RaiseSelection(on, new[] { o });
        return true;
    }
}

public sealed class LayerTable
{
    readonly RhinoDoc _doc;
    readonly HashSet<Guid> _deleted = new();
    List<Guid> _order = new();   // layer ids in sorted order; layers not in it follow in index order
    int _current;

    internal LayerTable(RhinoDoc doc) => _doc = doc;

    File3dmLayerTable Table => _doc.Model.AllLayers;

    internal void Load(Guid[] order, Guid current)
    {
        _order = order.ToList();
        _current = LiveById(current)?.Index ?? Enumerable.Range(0, Count).First(i => Live(i) != null);
    }

    internal IEnumerable<int> DeletedIndices() => _deleted.Select(id => Table.FindId(id).Index).ToList();
    internal Layer Live(int index) => index >= 0 && index < Count && Table.FindIndex(index) is { } l && !_deleted.Contains(l.Id) ? l : null;
    internal Layer LiveById(Guid id) => id != Guid.Empty && !_deleted.Contains(id) ? Table.FindId(id) : null;

    static Layer Copy(Layer layer)
    {
        if (layer == null)
            return null;
        var copy = new Layer();
        copy.CopyAttributesFrom(layer);
        copy.Id = layer.Id;
        copy.Index = layer.Index;
        return copy;
    }

    public RhinoDoc Document => _doc;
    public int Count => Table.Count;
    public int ActiveCount => Count - _deleted.Count;
    /// <summary>A copy of the layer (null for a deleted one); edits take effect through Modify.</summary>
    public Layer this[int index] => Copy(Live(index));
    public Layer FindId(Guid layerId) => Copy(LiveById(layerId));
    public int CurrentLayerIndex => _current;
    public Layer CurrentLayer => this[_current];

    /// <summary>The current layer is never hidden or locked: a layer made current is turned on and unlocked.</summary>
    public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
    {
        if (Live(layerIndex) is not { } live)
            return false;
        if (!live.IsVisible || live.IsLocked)
        {
            var layer = this[layerIndex];
            layer.IsVisible = true;
            layer.IsLocked = false;
            Apply(layerIndex, layer);
        }
        if (layerIndex != _current)
        {
            _current = layerIndex;
            _doc.Modified = true;
            _doc.RaiseLayerEvent(LayerTableEventType.Current, layerIndex, null, this[layerIndex]);
        }
        return true;
    }

    static bool IsValidName(string name) => !string.IsNullOrWhiteSpace(name) && !name.Contains("::") && name.Trim() == name;

    bool NameAvailable(string name, Guid parentId, Guid layerId) =>
        !Enumerable.Range(0, Count).Select(Live).Any(l => l != null && l.Id != layerId && l.ParentLayerId == parentId && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    string UnusedName()
    {
        var names = new HashSet<string>(Enumerable.Range(0, Count).Select(Live).Where(l => l != null).Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
        for (int n = 1; ; n++)
            if (!names.Contains($"Layer {n:00}"))
                return $"Layer {n:00}";
    }

    /// <summary>Adds a copy; an unnamed layer gets the next free "Layer NN" name. -1 for a bad name, a name a sibling has, or a missing parent.</summary>
    public int Add(Layer layer)
    {
        if (layer == null)
            return -1;
        var l = Copy(layer);
        if (l.Id == Guid.Empty || Table.FindId(l.Id) != null)
            l.Id = Guid.NewGuid();
        if (l.ParentLayerId != Guid.Empty && LiveById(l.ParentLayerId) == null)
            return -1;
        if (string.IsNullOrEmpty(l.Name))
            l.Name = UnusedName();
        else if (!IsValidName(l.Name) || !NameAvailable(l.Name, l.ParentLayerId, l.Id))
            return -1;
        Table.Add(l);
        int index = Table.FindId(l.Id).Index;
        _doc.Changed(() => SetDeleted(index, true));
        _doc.RaiseLayerEvent(LayerTableEventType.Added, index, null, this[index]);
        return index;
    }

    public bool Modify(Layer newSettings, int layerIndex, bool quiet) => Live(layerIndex) is { } l && Modify(newSettings, l.Id, quiet);

    /// <summary>Refuses an empty or bad name, a name a sibling already has, a missing parent and a parent below the layer itself.</summary>
    public bool Modify(Layer newSettings, Guid layerId, bool quiet)
    {
        var live = LiveById(layerId);
        if (live == null || newSettings == null || !IsValidName(newSettings.Name))
            return false;
        var parentId = newSettings.ParentLayerId;
        if (parentId != Guid.Empty && LiveById(parentId) == null)
            return false;
        for (var id = parentId; id != Guid.Empty; id = LiveById(id)?.ParentLayerId ?? Guid.Empty)
            if (id == layerId)
                return false;
        if (!NameAvailable(newSettings.Name, parentId, layerId))
            return false;
        Apply(live.Index, newSettings);
        return true;
    }

    void Apply(int index, Layer settings)
    {
        var live = Table.FindIndex(index);
        var old = Copy(live);
        var source = new Layer();
        source.CopyAttributesFrom(settings);
        source.Id = live.Id;
        source.Index = index;
        live.CopyAttributesFrom(source);
        foreach (string key in live.GetUserStrings().AllKeys)
            if (string.IsNullOrEmpty(source.GetUserString(key)))
                live.DeleteUserString(key);
        _doc.Changed(() => Apply(index, old));
        _doc.RaiseLayerEvent(LayerTableEventType.Modified, index, old, this[index]);
    }

    /// <summary>The layer material dialog's work: the material joins the document's materials and the layers refer to it, in one undo record.</summary>
    internal void SetRenderMaterial(IEnumerable<int> layerIndices, Material material)
    {
        int materialIndex = _doc.Model.AllMaterials.AddMaterial(material);
        uint record = _doc.BeginUndoRecord("Layer material");
        foreach (int index in (layerIndices ?? Enumerable.Empty<int>()).Distinct().ToList())
        {
            if (this[index] is { } layer)
            {
                layer.RenderMaterialIndex = materialIndex;
                Apply(index, layer);
            }
        }
        if (record != 0)
            _doc.EndUndoRecord(record);
    }

    /// <summary>Refuses the current layer, a layer with objects and a layer with sublayers (list children before parents); unless quiet, the host says why.</summary>
    public bool Delete(int layerIndex, bool quiet)
    {
        var layer = Live(layerIndex);
        if (layer == null)
            return false;
        var refusal = layerIndex == _current ? "it is the current layer"
            : _doc.Objects.AnyOnLayer(layerIndex) ? "it contains objects"
            : Enumerable.Range(0, Count).Any(i => Live(i)?.ParentLayerId == layer.Id) ? "it has sublayers"
            : null;
        if (refusal != null)
        {
            if (!quiet)
                RhinoApp.WriteLine($"Layer \"{layer.Name}\" cannot be deleted because {refusal}.");
            return false;
        }
        SetDeleted(layerIndex, true);
        return true;
    }

    public int Delete(IEnumerable<int> layerIndices, bool quiet) => layerIndices?.ToList().Count(i => Delete(i, quiet)) ?? 0;

    void SetDeleted(int index, bool deleted)
    {
        var layer = Table.FindIndex(index);
        if (deleted)
            _deleted.Add(layer.Id);
        else
            _deleted.Remove(layer.Id);
        _doc.Changed(() => SetDeleted(index, !deleted));
        var state = Copy(layer);
        _doc.RaiseLayerEvent(deleted ? LayerTableEventType.Deleted : LayerTableEventType.Undeleted, index, deleted ? state : null, deleted ? null : state);
    }

    public int[] GetSorted()
    {
        var sorted = _order.Select(LiveById).Where(l => l != null).Select(l => l.Index).Distinct().ToList();
        var seen = new HashSet<int>(sorted);
        sorted.AddRange(Enumerable.Range(0, Count).Where(i => Live(i) != null && !seen.Contains(i)));
        return sorted.ToArray();
    }

    /// <summary>The given layers come first in that order; the others follow in their present order.</summary>
    public bool Sort(IEnumerable<int> layerIndices)
    {
        if (layerIndices == null)
            return false;
        var order = layerIndices.Select(Live).Where(l => l != null).Select(l => l.Id).ToList();
        order.AddRange(GetSorted().Select(i => Live(i).Id));
        SetOrder(order.Distinct().ToList());
        return true;
    }

    void SetOrder(List<Guid> order)
    {
        var old = _order;
        _order = order;
        _doc.Changed(() => SetOrder(old));
        _doc.RaiseLayerEvent(LayerTableEventType.Sorted, -1, null, null);
    }
}

public sealed class GroupTable
{
    readonly RhinoDoc _doc;
    readonly HashSet<Guid> _deleted = new();

    internal GroupTable(RhinoDoc doc) => _doc = doc;

    File3dmGroupTable Table => _doc.Model.AllGroups;
    Group Live(int index) => index >= 0 && Table.FindIndex(index) is { } g && !_deleted.Contains(g.Id) ? g : null;
    IEnumerable<Group> LiveGroups => Enumerable.Range(0, Count).Select(Live).Where(g => g != null);
    internal IEnumerable<int> DeletedIndices() => _deleted.Select(id => Table.FindId(id).Index).ToList();

    public RhinoDoc Document => _doc;
    public int Count => Table.Count;
    public int ActiveCount => Count - _deleted.Count;
    public Group FindIndex(int groupIndex) => Live(groupIndex);
    public Group FindId(Guid groupId) => _deleted.Contains(groupId) ? null : Table.FindId(groupId);
    public Group FindName(string groupName) => LiveGroups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
    public string GroupName(int groupIndex) => Live(groupIndex)?.Name;
    public RhinoObject[] GroupMembers(int groupIndex) => Live(groupIndex) == null ? Array.Empty<RhinoObject>() : _doc.Objects.GroupMembers(groupIndex);

    public int Add() => Add(null, null);
    public int Add(string groupName) => Add(groupName, null);
    public int Add(IEnumerable<Guid> objectIds) => Add(null, objectIds);

    /// <summary>A new group (unnamed ones get the model's next "Group NN" name) with the given objects; -1 when the name is taken.</summary>
    public int Add(string groupName, IEnumerable<Guid> objectIds)
    {
        if (!string.IsNullOrEmpty(groupName) && FindName(groupName) != null)
            return -1;
        int index = Table.AddGroup();
        if (!string.IsNullOrEmpty(groupName))
            Table.FindIndex(index).Name = groupName;
        _doc.Changed(() => SetDeleted(index, true));
        AddMembers(index, objectIds);
        _doc.RaiseGroupEvent(GroupTableEventType.Added, index);
        return index;
    }

    public bool AddToGroup(int groupIndex, IEnumerable<Guid> objectIds)
    {
        if (Live(groupIndex) == null || !AddMembers(groupIndex, objectIds))
            return false;
        _doc.RaiseGroupEvent(GroupTableEventType.Modified, groupIndex);
        return true;
    }

    bool AddMembers(int groupIndex, IEnumerable<Guid> objectIds)
    {
        bool added = false;
        foreach (var o in (objectIds ?? Enumerable.Empty<Guid>()).Select(_doc.Objects.FindId).Where(o => o != null && !o.StoredAttributes.IsInGroup(groupIndex)).ToList())
        {
            _doc.Objects.Edit(o, a => a.AddToGroup(groupIndex));
            added = true;
        }
        return added;
    }

    public bool ChangeGroupName(int groupIndex, string newName)
    {
        var group = Live(groupIndex);
        if (group == null || string.IsNullOrWhiteSpace(newName) || (FindName(newName) is { } other && other.Index != groupIndex))
            return false;
        Rename(groupIndex, newName);
        return true;
    }

    void Rename(int groupIndex, string name)
    {
        var group = Table.FindIndex(groupIndex);
        var old = group.Name;
        group.Name = name;
        _doc.Changed(() => Rename(groupIndex, old));
        _doc.RaiseGroupEvent(GroupTableEventType.Modified, groupIndex);
    }

    /// <summary>Takes the members out of the group, then deletes it; undo brings both back.</summary>
    public bool Delete(int groupIndex)
    {
        if (Live(groupIndex) == null)
            return false;
        foreach (var o in _doc.Objects.GroupMembers(groupIndex))
            _doc.Objects.Edit(o, a => a.RemoveFromGroup(groupIndex));
        SetDeleted(groupIndex, true);
        return true;
    }

    void SetDeleted(int groupIndex, bool deleted)
    {
        var id = Table.FindIndex(groupIndex).Id;
        if (deleted)
            _deleted.Add(id);
        else
            _deleted.Remove(id);
        _doc.Changed(() => SetDeleted(groupIndex, !deleted));
        _doc.RaiseGroupEvent(deleted ? GroupTableEventType.Deleted : GroupTableEventType.Undeleted, groupIndex);
    }
}

public sealed class InstanceDefinitionTable
{
    readonly RhinoDoc _doc;
    readonly Dictionary<Guid, InstanceDefinition> _wrappers = new();

    internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

    File3dmInstanceDefinitionTable Table => _doc.Model.AllInstanceDefinitions;

    InstanceDefinition Wrap(InstanceDefinitionGeometry source) =>
        source == null ? null : _wrappers.TryGetValue(source.Id, out var idef) ? idef : _wrappers[source.Id] = new InstanceDefinition(_doc, source);

    public RhinoDoc Document => _doc;
    public int Count => Table.Count;
    public InstanceDefinition this[int index] => Wrap(Table.FirstOrDefault(d => d.Index == index));
    public InstanceDefinition FindId(Guid id) => Wrap(Table.FindId(id));
    public InstanceDefinition Find(string instanceDefinitionName) => Wrap(Table.FindName(instanceDefinitionName));

    /// <summary>Adds a block definition whose objects are copies of the geometry; -1 for an empty or taken name.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        var items = geometry?.ToList() ?? new List<GeometryBase>();
        if (string.IsNullOrWhiteSpace(name) || Table.FindName(name) != null || items.Count == 0)
            return -1;
        int index = Table.Add(name, description ?? "", basePoint, items, attributes?.ToList() ?? items.Select(_ => new ObjectAttributes()).ToList());
        if (index < 0)
            return -1;
        foreach (var id in Table.FindName(name).GetObjectIds())
        {
            var item = _doc.Model.Objects.FindId(id);
            _doc.Objects.Register(RhinoObject.Create(_doc, item.Geometry.Duplicate(), item.Attributes.Duplicate()));
        }
        _doc.Modified = true;
        _doc.RaiseInstanceDefinitionEvent(InstanceDefinitionTableEventType.Added, index);
        return index;
    }
}

public sealed class LinetypeTable
{
    readonly RhinoDoc _doc;

    internal LinetypeTable(RhinoDoc doc) => _doc = doc;

    public RhinoDoc Document => _doc;
    public int Count => _doc.Model.AllLinetypes.Count;

    public Linetype this[int index] =>
        _doc.Model.AllLinetypes.FindIndex(index) is { } live ? new Linetype(live) { Id = live.Id, Index = live.Index } : null;
}

public sealed class ViewTable : IEnumerable<RhinoView>
{
    readonly List<RhinoView> _views = new();

    internal ViewTable(RhinoDoc doc)
    {
        Document = doc;
        _views.Add(new RhinoView(doc, "Perspective"));
    }

    public RhinoDoc Document { get; }
    /// <summary>
    /// The table only ever holds the one Perspective view made in the constructor, so ActiveView is
    /// always that view and has no setter. In Rhino, ActiveView is the view the user last
    /// activated, and code can set it.
    /// </summary>
    public RhinoView ActiveView => _views.FirstOrDefault();

    public void Redraw()
    {
        foreach (var view in _views)
            view.Redraw();
    }

    public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum LayerTableEventType { Added, Deleted, Undeleted, Modified, Sorted, Current }
public enum GroupTableEventType { Added, Deleted, Undeleted, Modified, Sorted }
public enum InstanceDefinitionTableEventType { Added, Deleted, Undeleted, Modified, Sorted }

public class LayerTableEventArgs : EventArgs
{
    internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer oldState, Layer newState)
    {
        Document = doc;
        EventType = type;
        LayerIndex = index;
        OldState = oldState;
        NewState = newState;
    }

    public RhinoDoc Document { get; }
    public LayerTableEventType EventType { get; }
    public int LayerIndex { get; }
    public Layer OldState { get; }
    public Layer NewState { get; }
}

public class GroupTableEventArgs : EventArgs
{
    internal GroupTableEventArgs(RhinoDoc doc, GroupTableEventType type, int index)
    {
        Document = doc;
        EventType = type;
        GroupIndex = index;
    }

    public RhinoDoc Document { get; }
    public GroupTableEventType EventType { get; }
    public int GroupIndex { get; }
}

public class InstanceDefinitionTableEventArgs : EventArgs
{
    internal InstanceDefinitionTableEventArgs(RhinoDoc doc, InstanceDefinitionTableEventType type, int index)
    {
        Document = doc;
        EventType = type;
        InstanceDefinitionIndex = index;
    }

    public RhinoDoc Document { get; }
    public InstanceDefinitionTableEventType EventType { get; }
    public int InstanceDefinitionIndex { get; }
}
