/*
 * Maps a Rhino object to a generic base name and an icon kind for the outliner. The choice comes
 * from the object type and, for curves, breps and block instances, from their geometry or
 * definition. Curves are tested against circle, ellipse, arc, line and polyline shapes using the
 * caller's tolerances. Closed four-sided polylines are further checked for right angles before
 * they are called rectangles.
 */
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObjectManager.Outliner
{
    internal sealed class ObjectPresentation
    {
        public ObjectPresentation(string baseName, OutlinerIconKind iconKind)
        {
            BaseName = baseName;
            IconKind = iconKind;
        }

        public string BaseName { get; }
        public OutlinerIconKind IconKind { get; }

        /// <summary>
        /// The object must not be null. Geometry that fails its cast to Curve or Brep falls back to
        /// "Curve" or "Polysurface".
        /// </summary>
        public static ObjectPresentation FromObject(RhinoObject rhinoObject, double modelTolerance, double angleToleranceRadians)
        {
            switch (rhinoObject.ObjectType)
            {
                case ObjectType.Point:
                    return new ObjectPresentation("Point", OutlinerIconKind.Point);
                case ObjectType.PointSet:
                    return new ObjectPresentation("PointCloud", OutlinerIconKind.PointCloud);
                case ObjectType.Curve:
                    return new ObjectPresentation(GetCurveBaseName(rhinoObject.Geometry as Curve, modelTolerance, angleToleranceRadians), OutlinerIconKind.Curve);
                case ObjectType.Surface:
                    return new ObjectPresentation("Surface", OutlinerIconKind.Surface);
                case ObjectType.Brep:
                    return GetBrepPresentation(rhinoObject.Geometry as Brep);
                case ObjectType.Extrusion:
                    return new ObjectPresentation("Extrusion", OutlinerIconKind.Extrusion);
                case ObjectType.Mesh:
                    return new ObjectPresentation("Mesh", OutlinerIconKind.Mesh);
                case ObjectType.SubD:
                    return new ObjectPresentation("SubD", OutlinerIconKind.SubD);
                case ObjectType.InstanceReference:
                    return new ObjectPresentation(
                        GetBlockInstanceBaseName(rhinoObject as InstanceObject),
                        OutlinerIconKind.Block);
                // Text dots and annotations share one name and icon.
                case ObjectType.TextDot:
                case ObjectType.Annotation:
                    return new ObjectPresentation("Annotation", OutlinerIconKind.Annotation);
                case ObjectType.Light:
                    return new ObjectPresentation("Light", OutlinerIconKind.Light);
                case ObjectType.Hatch:
                    return new ObjectPresentation("Hatch", OutlinerIconKind.Hatch);
                default:
                    return new ObjectPresentation("Object", OutlinerIconKind.Other);
            }
        }

        /// <summary>
        /// A brep with exactly one face is shown as a surface; a null brep, or one with zero or
        /// several faces, counts as a polysurface.
        /// </summary>
        private static ObjectPresentation GetBrepPresentation(Brep brep)
        {
            return brep != null && brep.Faces.Count == 1
                ? new ObjectPresentation("Surface", OutlinerIconKind.Surface)
                : new ObjectPresentation("Polysurface", OutlinerIconKind.Polysurface);
        }

        /// <summary>
        /// Uses the trimmed block definition name, or "BlockInstance" when the object, its
        /// definition or the name is missing or blank.
        /// </summary>
        private static string GetBlockInstanceBaseName(InstanceObject instanceObject)
        {
            string definitionName = instanceObject?.InstanceDefinition?.Name;
            return string.IsNullOrWhiteSpace(definitionName)
                ? "BlockInstance"
                : definitionName.Trim();
        }

        private static string GetCurveBaseName(Curve curve, double modelTolerance, double angleToleranceRadians)
        {
            if (curve == null) return "Curve";

            // The first test that passes names the curve, so a curve that fits several shapes gets
            // the earliest one in this order. Straight curves stop at "Line" before the polyline
            // test.
            if (curve.TryGetCircle(out _, modelTolerance)) return "Circle";
            if (curve.TryGetEllipse(out _, modelTolerance)) return "Ellipse";
            if (curve.TryGetArc(out _, modelTolerance)) return "Arc";
            if (curve.IsLinear(modelTolerance)) return "Line";
            if (curve.TryGetPolyline(out Polyline polyline))
            {
                return IsRectangle(polyline, modelTolerance, angleToleranceRadians)
                    ? "Rectangle"
                    : "Polyline";
            }
            return "Curve";
        }

        private static bool IsRectangle(Polyline polyline, double modelTolerance, double angleToleranceRadians)
        {
            // Four segments means five points, so polyline[4] is the closing point that ends the
            // fourth edge.
            if (!polyline.IsClosed || polyline.SegmentCount != 4) return false;

            Vector3d a = polyline[1] - polyline[0];
            Vector3d b = polyline[2] - polyline[1];
            Vector3d c = polyline[3] - polyline[2];
            Vector3d d = polyline[4] - polyline[3];

            // Any edge no longer than the model tolerance disqualifies the shape, which also keeps
            // the angle tests away from zero-length vectors.
            if (a.Length <= modelTolerance || b.Length <= modelTolerance ||
                c.Length <= modelTolerance || d.Length <= modelTolerance)
            {
                return false;
            }

            // Each pair of neighbouring edges must be perpendicular within the angle tolerance.
            // Opposite sides of a rectangle run in opposite directions, so IsParallelTo gives -1
            // for them, and testing for nonzero accepts both parallel and antiparallel.
            return a.IsPerpendicularTo(b, angleToleranceRadians) &&
                   b.IsPerpendicularTo(c, angleToleranceRadians) &&
                   c.IsPerpendicularTo(d, angleToleranceRadians) &&
                   a.IsParallelTo(c, angleToleranceRadians) != 0 &&
                   b.IsParallelTo(d, angleToleranceRadians) != 0;
        }
    }
}
