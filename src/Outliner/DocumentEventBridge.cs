/*
 * Public face of the bridge: the events that outliner consumers subscribe to, and the teardown
 * that detaches every handler from Rhino's static events.
 */
using System;

namespace ObjectManager.Outliner
{
    internal sealed partial class DocumentEventBridge : IDisposable
    {
        /// <summary>
        /// StructureChanged and StateChanged carry merged changes. SelectionChanged and
        /// CurrentLayerChanged carry no data, so listeners must re-read the document themselves.
        /// </summary>
        public event EventHandler<OutlinerStructureChange> StructureChanged;
        public event EventHandler SelectionChanged;
        public event EventHandler<OutlinerStateChange> StateChanged;
        public event EventHandler CurrentLayerChanged;
        public event EventHandler<Rhino.Commands.CommandEventArgs> CommandStarted;
        public event EventHandler<Rhino.Commands.CommandEventArgs> CommandEnded;

        /// <summary>
        /// Idempotent. Rhino's events are static and hold these handlers, so without unsubscribing
        /// the bridge would keep receiving and reacting to every document's events.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            Rhino.RhinoDoc.AddRhinoObject -= OnRhinoObjectAdded;
            Rhino.RhinoDoc.DeleteRhinoObject -= OnRhinoObjectDeleted;
            Rhino.RhinoDoc.UndeleteRhinoObject -= OnRhinoObjectUndeleted;
            Rhino.RhinoDoc.PurgeRhinoObject -= OnRhinoObjectPurged;
            Rhino.RhinoDoc.ReplaceRhinoObject -= OnRhinoObjectReplaced;
            Rhino.RhinoDoc.ModifyObjectAttributes -= OnObjectAttributesModified;
            Rhino.RhinoDoc.LayerTableEvent -= OnLayerTableChanged;
            Rhino.RhinoDoc.InstanceDefinitionTableEvent -= OnInstanceDefinitionTableChanged;
            Rhino.RhinoDoc.GroupTableEvent -= OnGroupTableChanged;
            Rhino.RhinoDoc.SelectObjects -= OnObjectSelectionChanged;
            Rhino.RhinoDoc.DeselectObjects -= OnObjectSelectionChanged;
            Rhino.RhinoDoc.DeselectAllObjects -= OnAllObjectsDeselected;
            Rhino.Commands.Command.BeginCommand -= OnBeginCommand;
            Rhino.Commands.Command.EndCommand -= OnEndCommand;
            // Changes still buffered from an unfinished command are discarded rather than raised.
            _stateDirtyDuringCommand.Clear();
            _structureDirtyDuringCommand.Clear();
        }
    }
}
