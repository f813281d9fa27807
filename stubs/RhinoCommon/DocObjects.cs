// Stand-in for the host program's RhinoCommon API: the document objects of Rhino.DocObjects (RhinoObject,
// InstanceObject, InstanceDefinition, ObjRef, ObjectEnumeratorSettings) and the object event arguments.
// Geometry and attributes are Rhino3dm's own types.
using Rhino.Geometry;

namespace Rhino.DocObjects;

public class RhinoObject
{
    static uint s_nextSerial;
    internal GeometryBase StoredGeometry;
    internal ObjectAttributes StoredAttributes;
    internal bool Deleted, Selected;

    internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
    {
        Document = doc;
        StoredGeometry = geometry;
        StoredAttributes = attributes;
        RuntimeSerialNumber = ++s_nextSerial;
    }

    internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) =>
        geometry is InstanceReferenceGeometry ? new InstanceObject(doc, geometry, attributes) : new RhinoObject(doc, geometry, attributes);

    public RhinoDoc Document { get; }
    public uint RuntimeSerialNumber { get; }
    public Guid Id => StoredAttributes.ObjectId;
    public GeometryBase Geometry => StoredGeometry;
    public ObjectType ObjectType => StoredGeometry.ObjectType;

    /// <summary>A copy, as in RhinoCommon: edits take effect through ObjectTable.ModifyAttributes.</summary>
    public ObjectAttributes Attributes => UserDictionaries.Copy(StoredAttributes);

    public bool IsDeleted => Deleted;
    public bool IsHidden => StoredAttributes.Mode == ObjectMode.Hidden;
    public bool IsLocked => StoredAttributes.Mode == ObjectMode.Locked;
    /// <summary>Worksession and linked-block references do not exist in this host, so no object is a reference.</summary>
    public bool IsReference => false;
    public bool IsInstanceDefinitionGeometry => StoredAttributes.Mode == ObjectMode.InstanceDefinitionObject;

    /// <summary>
    /// This stub returns only 0 or 1 and ignores checkSubObjects, whereas RhinoCommon also returns
    /// 2 for an object selected persistently and 3 when only sub-objects are selected.
    /// </summary>
    public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;
    public bool IsSelectable() => IsSelectable(true, false, false, false);

    /// <summary>Hidden, locked, deleted and block-definition objects, and objects on an off or locked layer (or under one), cannot be selected.</summary>
    public bool IsSelectable(bool ignoreSelectionState, bool ignoreGripsState, bool ignoreLayerLocking, bool ignoreLayerVisibility)
    {
        if (Deleted || StoredAttributes.Mode != ObjectMode.Normal || (!ignoreSelectionState && Selected))
            return false;
        var layers = new HashSet<Guid>();
        for (var layer = Document.Layers.Live(StoredAttributes.LayerIndex); layer != null && layers.Add(layer.Id); layer = Document.Layers.LiveById(layer.ParentLayerId))
        {
            if ((!ignoreLayerVisibility && !layer.IsVisible) || (!ignoreLayerLocking && layer.IsLocked))
                return false;
        }
        return true;
    }

    /// <summary>Returns 1 when the object is selected afterwards, 0 when not (it could not be selected, or was unselected).</summary>
    public int Select(bool on)
    {
        Document.Objects.SetSelected(this, on);
        return Selected ? 1 : 0;
    }

    public Guid[] HistoryParents() => Document.History.TryGetValue(Id, out var parents) ? (Guid[])parents.Clone() : Array.Empty<Guid>();

    public Guid[] HistoryChildren() =>
        Document.History.Where(record => record.Value.Contains(Id) && Document.Objects.FindId(record.Key) != null).Select(record => record.Key).ToArray();

    public bool HasHistoryRecord() => !Deleted && Document.History.ContainsKey(Id);
}

public class InstanceObject : RhinoObject
{
    internal InstanceObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }

    public InstanceDefinition InstanceDefinition => Document.InstanceDefinitions.FindId(((InstanceReferenceGeometry)StoredGeometry).ParentIdefId);
    public Transform InstanceXform => ((InstanceReferenceGeometry)StoredGeometry).Xform;
}

/// <summary>A block definition of the document, as Rhino3dm's InstanceDefinitionGeometry plus its objects.</summary>
public class InstanceDefinition : InstanceDefinitionGeometry
{
    readonly RhinoDoc _doc;
    readonly Guid[] _objectIds;

    internal InstanceDefinition(RhinoDoc doc, InstanceDefinitionGeometry source)
    {
        _doc = doc;
        _objectIds = source.GetObjectIds();
        Id = source.Id;
        Index = source.Index;
        Name = source.Name;
        Description = source.Description;
    }

    public int ObjectCount => _objectIds.Length;
    public RhinoObject[] GetObjects() => _objectIds.Select(_doc.Objects.FindId).Where(o => o != null).ToArray();
}

public sealed class ObjRef
{
    readonly RhinoObject _object;

    public ObjRef(RhinoObject rhinoObject)
    {
        _object = rhinoObject;
        ObjectId = rhinoObject.Id;
    }

    public Guid ObjectId { get; }
    public RhinoObject Object() => _object;
    public GeometryBase Geometry() => _object.Geometry;
}

public class ObjectEnumeratorSettings
{
    public bool ActiveObjects { get; set; } = true;
    public bool ReferenceObjects { get; set; } = true;
    public bool DeletedObjects { get; set; }
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool IdefObjects { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool IncludePhantoms { get; set; }
    public int LayerIndexFilter { get; set; } = -1;

    /// <summary>
    /// Matches never reads ReferenceObjects, IncludeGrips or IncludePhantoms, so those settings
    /// change nothing in this stub, while RhinoCommon filters objects by them.
    /// </summary>
    internal bool Matches(RhinoObject o)
    {
        if (o.Deleted ? !DeletedObjects : !ActiveObjects)
            return false;
        if (o.IsInstanceDefinitionGeometry)
            return IdefObjects;
        if ((!IncludeLights && o.ObjectType == ObjectType.Light) || (LayerIndexFilter >= 0 && o.StoredAttributes.LayerIndex != LayerIndexFilter))
            return false;
        bool hidden = o.IsHidden, locked = o.IsLocked;
        var layers = new HashSet<Guid>();
        for (var layer = o.Document.Layers.Live(o.StoredAttributes.LayerIndex); layer != null && layers.Add(layer.Id); layer = o.Document.Layers.LiveById(layer.ParentLayerId))
        {
            hidden |= !layer.IsVisible;
            locked |= layer.IsLocked;
        }
        return hidden ? HiddenObjects : locked ? LockedObjects : NormalObjects;
    }
}

/// <summary>
/// RhinoCommon's ObjectAttributes.UserDictionary, which Rhino3dm lacks. A dictionary is kept per attributes
/// instance; whenever the host stores attributes it also writes the dictionary into one user string, so the
/// values travel with ObjectAttributes.Duplicate() and with the .3dm file, and are read back from it on demand.
/// Values of type int, long, double, float, bool, Guid and string are supported.
/// </summary>
internal static class UserDictionaries
{
    const string CarrierKey = "RhinoCommonStandIn.UserDictionary";
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ObjectAttributes, Collections.ArchivableDictionary> s_dictionaries = new();

    internal static Collections.ArchivableDictionary Get(ObjectAttributes attributes) => s_dictionaries.GetValue(attributes, Decode);

    /// <summary>A duplicate of the attributes that carries a copy of their dictionary.</summary>
    internal static ObjectAttributes Copy(ObjectAttributes attributes)
    {
        var copy = attributes.Duplicate();
        if (s_dictionaries.TryGetValue(attributes, out var dictionary))
            s_dictionaries.AddOrUpdate(copy, dictionary.Clone());
        return copy;
    }

    /// <summary>Writes the dictionary into the carrier user string (removed when the dictionary is empty).</summary>
    internal static void Flush(ObjectAttributes attributes)
    {
        if (!s_dictionaries.TryGetValue(attributes, out var dictionary))
            return;
        if (dictionary.Count == 0)
        {
            attributes.DeleteUserString(CarrierKey);
            return;
        }
        var lines = dictionary.Keys.Select(key =>
        {
            object value = dictionary[key];
            string type = value switch
            {
                int => "i", long => "l", double => "d", float => "f", bool => "b", Guid => "g", string => "s",
                _ => throw new NotSupportedException($"The host stand-in keeps no {value?.GetType().Name ?? "null"} values in a user dictionary."),
            };
            string text = value is string s ? ToBase64(s) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            return type + " " + ToBase64(key) + " " + text;
        });
        attributes.SetUserString(CarrierKey, string.Join("\n", lines));
    }

    static Collections.ArchivableDictionary Decode(ObjectAttributes attributes)
    {
        var dictionary = new Collections.ArchivableDictionary();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var line in (attributes.GetUserString(CarrierKey) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(' ');
            string key = FromBase64(parts[1]), text = parts[2];
            _ = parts[0] switch
            {
                "i" => dictionary.Set(key, int.Parse(text, inv)),
                "l" => dictionary.Set(key, long.Parse(text, inv)),
                "d" => dictionary.Set(key, double.Parse(text, inv)),
                "f" => dictionary.Set(key, float.Parse(text, inv)),
                "b" => dictionary.Set(key, bool.Parse(text)),
                "g" => dictionary.Set(key, Guid.Parse(text)),
                _ => dictionary.Set(key, FromBase64(text)),
            };
        }
        return dictionary;
    }

    static string ToBase64(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
    static string FromBase64(string text) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text));
}

public class RhinoObjectEventArgs : EventArgs
{
    internal RhinoObjectEventArgs(RhinoObject o)
    {
        TheObject = o;
        ObjectId = o.Id;
    }

    public Guid ObjectId { get; }
    public RhinoObject TheObject { get; }
}

public class RhinoReplaceObjectEventArgs : EventArgs
{
    internal RhinoReplaceObjectEventArgs(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
    {
        Document = doc;
        OldRhinoObject = oldObject;
        NewRhinoObject = newObject;
        ObjectId = newObject.Id;
    }

    public RhinoDoc Document { get; }
    public Guid ObjectId { get; }
    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
}

public class RhinoModifyObjectAttributesEventArgs : EventArgs
{
    internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
    {
        Document = doc;
        RhinoObject = o;
        OldAttributes = oldAttributes;
        NewAttributes = newAttributes;
    }

    public RhinoDoc Document { get; }
    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
    public ObjectAttributes NewAttributes { get; }
}

public class RhinoObjectSelectionEventArgs : EventArgs
{
    internal RhinoObjectSelectionEventArgs(RhinoDoc doc, RhinoObject[] objects, bool selected)
    {
        Document = doc;
        RhinoObjects = objects;
        Selected = selected;
    }

    public RhinoDoc Document { get; }
    public RhinoObject[] RhinoObjects { get; }
    public bool Selected { get; }
}

public class RhinoDeselectAllObjectsEventArgs : EventArgs
{
    internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count)
    {
        Document = doc;
        ObjectCount = count;
    }

    public RhinoDoc Document { get; }
    public int ObjectCount { get; }
}

public class RhinoTransformObjectsEventArgs : EventArgs
{
    internal RhinoTransformObjectsEventArgs(RhinoObject[] objects, bool copy, uint transformEventId)
    {
        Objects = objects;
        ObjectsWillBeCopied = copy;
        TransformEventId = transformEventId;
    }

    public RhinoObject[] Objects { get; }
    public int ObjectCount => Objects.Length;
    public bool ObjectsWillBeCopied { get; }
    public uint TransformEventId { get; }
}

public class RhinoAfterTransformObjectsEventArgs : EventArgs
{
    internal RhinoAfterTransformObjectsEventArgs(uint transformEventId) => TransformEventId = transformEventId;
    public uint TransformEventId { get; }
}
