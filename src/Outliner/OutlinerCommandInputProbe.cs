/*
 * A mutable snapshot of command-input state: document presence, command and getter activity,
 * getter serial, object count, geometry filter and reference selection. ShouldTrace is true when
 * any command or getter flag is set.
 */
using Rhino.DocObjects;

namespace ObjectManager.Outliner
{
    internal sealed class OutlinerCommandInputProbe
    {
        public bool HasDocument { get; set; }
        public bool IsCommandRunning { get; set; }
        public bool InGet { get; set; }
        public bool InGetObject { get; set; }
        public bool HasActiveGetter { get; set; }
        public uint GetterSerialNumber { get; set; }
        public int ObjectCount { get; set; }
        public ObjectType GeometryFilter { get; set; }
        public bool ReferenceObjectSelect { get; set; }

        public bool ShouldTrace =>
            IsCommandRunning ||
            InGet ||
            InGetObject ||
            HasActiveGetter;
    }
}
