// Stand-in for the host program's RhinoCommon API: the views of Rhino.Display. There is no screen; a view
// counts its redraws and its viewport keeps the last box it was zoomed to (read them through HostStandIn).
using Rhino.Geometry;

namespace Rhino.Display;

public class RhinoView
{
    internal RhinoView(RhinoDoc doc, string name)
    {
        Document = doc;
        ActiveViewport = new RhinoViewport(name);
    }

    public RhinoDoc Document { get; }
    public RhinoViewport ActiveViewport { get; }
    public RhinoViewport MainViewport => ActiveViewport;
    internal int RedrawCount;

    public void Redraw() => RedrawCount++;
}

public class RhinoViewport
{
    internal RhinoViewport(string name) => Name = name;

    public string Name { get; }
    internal BoundingBox? ZoomedTo;

    public bool ZoomBoundingBox(BoundingBox box)
    {
        if (!box.IsValid)
            return false;
        ZoomedTo = box;
        return true;
    }
}
