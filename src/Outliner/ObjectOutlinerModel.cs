namespace ObjectManager.Outliner;

using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
