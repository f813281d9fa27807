// Stand-in for the host program's RhinoCommon API: Rhino.Input (RhinoGet) and Rhino.Input.Custom (GetObject).
// The host's own commands (RhinoApp.RunScript) start getters: a getter is the document's active getter until
// its command ends, and while its command waits for input every object selected is picked by it.
using Rhino.DocObjects;

namespace Rhino.Input
{
    public static class RhinoGet
    {
        /// <summary>True while a command waits in a getter for input.</summary>
        public static bool InGet(RhinoDoc doc) => doc?.Waiting != null;
        public static bool InGetObject(RhinoDoc doc) => doc?.Waiting?.Getter != null;
    }
}

namespace Rhino.Input.Custom
{
    public class GetObject
    {
        static uint s_nextSerial;
        readonly List<RhinoObject> _objects = new();

        public GetObject() => SerialNumber = ++s_nextSerial;

        public static GetObject ActiveGetObject(RhinoDoc doc) => doc?.ActiveGetter;

        public uint SerialNumber { get; }
        public ObjectType GeometryFilter { get; set; } = ObjectType.None;
        public bool ReferenceObjectSelect { get; set; } = true;
        public bool ObjectsWerePreselected { get; internal set; }
        public int ObjectCount => _objects.Count;

        public ObjRef Object(int index) => new(_objects[index]);
        public ObjRef[] Objects() => _objects.Select(o => new ObjRef(o)).ToArray();

        internal RhinoObject[] Picked => _objects.ToArray();

        internal bool Accepts(RhinoObject o) =>
            o != null && !o.IsDeleted && !o.IsInstanceDefinitionGeometry && (ReferenceObjectSelect || !o.IsReference)
            && (GeometryFilter == ObjectType.None || GeometryFilter == ObjectType.AnyObject || (o.ObjectType & GeometryFilter) != ObjectType.None);

        internal bool TryAdd(RhinoObject o)
        {
            if (!Accepts(o) || _objects.Contains(o))
                return false;
            _objects.Add(o);
            return true;
        }

        internal void Remove(RhinoObject o) => _objects.Remove(o);
    }
}
