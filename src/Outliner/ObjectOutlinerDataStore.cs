namespace ObjectManager.Outliner;

using ObjectManager.Analysis;
using Rhino.DocObjects;
using System.Runtime.CompilerServices;
