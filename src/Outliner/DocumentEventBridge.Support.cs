/*
 * Small helpers shared by the event handlers: comparing group membership as sets, reading an
 * object's group list with null treated as empty, and the document filter.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace ObjectManager.Outliner
{
    internal sealed partial class DocumentEventBridge
    {
        private static bool HaveSameGroups(ObjectAttributes first, ObjectAttributes second)
        {
            int[] firstGroups = first?.GetGroupList() ?? Array.Empty<int>();
            int[] secondGroups = second?.GetGroupList() ?? Array.Empty<int>();
            // Compared as sets, so order and repeats are ignored: [1,2] and [2,1,1] are equal.
            // Null attributes count as having no groups.
            return new HashSet<int>(firstGroups).SetEquals(secondGroups);
        }

        private static int[] GetGroupIndices(RhinoObject rhinoObject)
        {
            return rhinoObject?.Attributes?.GetGroupList() ?? Array.Empty<int>();
        }

        private bool IsObservedDocument(RhinoDoc document)
        {
            // Becomes false for every document once disposed, which silences all handlers even if
            // an event is already in flight.
            return !_disposed && document is not null && document.RuntimeSerialNumber == _documentSerialNumber;
        }
    }
}
