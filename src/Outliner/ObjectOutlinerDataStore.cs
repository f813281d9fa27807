namespace ObjectManager.Outliner;

using Rhino.DocObjects;
using System.Runtime.CompilerServices;
