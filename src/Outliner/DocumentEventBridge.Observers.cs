/*
 * Turns Rhino object, table, selection and command events into outliner notifications for one
 * document, identified by its runtime serial number. Each handler sorts its event into a structure
 * change, a state change, a selection signal or a current-layer signal. Structure and state
 * changes pass through NotifyStructureChanged or NotifyStateChanged, which drop other documents'
 * events and, while a command runs, merge changes into two accumulators instead of raising them.
 * When the command ends, OnEndCommand raises the buffered state first and then the buffered
 * structure, or discards or widens the structure batch for certain command names.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace ObjectManager.Outliner
{
    internal sealed partial class DocumentEventBridge : IDisposable
    {
        /// <summary>
        /// Compared with each event's document serial number, so the static Rhino events, which
        /// fire for every open document, are filtered down to this one.
        /// </summary>
        private readonly uint _documentSerialNumber;
        /// <summary>
        /// Seeded from IsCommandRunning so a bridge built in the middle of a command buffers until
        /// that command's EndCommand instead of firing partial updates.
        /// </summary>
        private bool _commandRunning;
        private bool _disposed;
        /// <summary>
        /// Accumulate every change raised between BeginCommand and EndCommand of the watched
        /// document, so one command that touches many objects yields one merged notification per
        /// kind.
        /// </summary>
        private readonly OutlinerStateChange _stateDirtyDuringCommand = new OutlinerStateChange();
        private readonly OutlinerStructureChange _structureDirtyDuringCommand = new OutlinerStructureChange();

        public DocumentEventBridge(uint documentSerialNumber)
        {
            _documentSerialNumber = documentSerialNumber;
            _commandRunning = RhinoDoc.FromRuntimeSerialNumber(documentSerialNumber)?.IsCommandRunning ?? false;

            RhinoDoc.AddRhinoObject += OnRhinoObjectAdded;
            RhinoDoc.DeleteRhinoObject += OnRhinoObjectDeleted;
            RhinoDoc.UndeleteRhinoObject += OnRhinoObjectUndeleted;
            RhinoDoc.PurgeRhinoObject += OnRhinoObjectPurged;
            RhinoDoc.ReplaceRhinoObject += OnRhinoObjectReplaced;
            RhinoDoc.ModifyObjectAttributes += OnObjectAttributesModified;
            RhinoDoc.LayerTableEvent += OnLayerTableChanged;
            RhinoDoc.InstanceDefinitionTableEvent += OnInstanceDefinitionTableChanged;
            RhinoDoc.GroupTableEvent += OnGroupTableChanged;
            RhinoDoc.SelectObjects += OnObjectSelectionChanged;
            RhinoDoc.DeselectObjects += OnObjectSelectionChanged;
            RhinoDoc.DeselectAllObjects += OnAllObjectsDeselected;
            Command.BeginCommand += OnBeginCommand;
            Command.EndCommand += OnEndCommand;
        }

        private void OnRhinoObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            NotifyObjectStructureChanged(sender, e, OutlinerStructureChangeKind.ObjectAdded);
        }

        private void OnRhinoObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            NotifyObjectStructureChanged(sender, e, OutlinerStructureChangeKind.ObjectDeleted);
        }

        private void OnRhinoObjectUndeleted(object sender, RhinoObjectEventArgs e)
        {
            NotifyObjectStructureChanged(sender, e, OutlinerStructureChangeKind.ObjectUndeleted);
        }

        private void OnRhinoObjectPurged(object sender, RhinoObjectEventArgs e)
        {
            NotifyObjectStructureChanged(sender, e, OutlinerStructureChangeKind.ObjectPurged);
        }

        /// <summary>
        /// A replace can move the object, so both the old and the new layer index are reported,
        /// with -1 for a missing side. The group lists of both are unioned without duplicates, and
        /// group impact is flagged only when that union is non-empty.
        /// </summary>
        private void OnRhinoObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            RhinoObject oldObject = e.OldRhinoObject;
            RhinoObject newObject = e.NewRhinoObject;
            int[] layerIndices = new[]
            {
                oldObject?.Attributes?.LayerIndex ?? -1,
                newObject?.Attributes?.LayerIndex ?? -1
            };
            int[] groupIndices = GetGroupIndices(oldObject)
                .Concat(GetGroupIndices(newObject))
                .Distinct()
                .ToArray();
            OutlinerStructureChange change = new OutlinerStructureChange()
                .AddObject(OutlinerStructureChangeKind.ObjectReplaced, e.ObjectId, layerIndices, groupIndices, groupIndices.Length > 0);
            NotifyStructureChanged(e.Document, change);
        }

        private void OnObjectAttributesModified(object sender, RhinoModifyObjectAttributesEventArgs e)
        {
            // Only one notification comes out of each event, chosen by precedence: structural
            // edits first, then a favorite flag change, then a mode change; anything else raises
            // nothing.
            if (!IsObservedDocument(e.Document))
            {
                return;
            }

            ObjectAttributes oldAttributes = e.OldAttributes;
            ObjectAttributes newAttributes = e.NewAttributes;
            Guid objectId = e.RhinoObject?.Id ?? Guid.Empty;
            // Without both attribute sets and a real object id, a precise diff is impossible, so a
            // full structure refresh of kind Unknown is requested instead.
            if (oldAttributes is null || newAttributes is null || objectId == Guid.Empty)
            {
                NotifyStructureChanged(e.Document, OutlinerStructureChange.Full(OutlinerStructureChangeKind.Unknown));
                return;
            }

            bool sameGroups = HaveSameGroups(oldAttributes, newAttributes);
            bool hadOrder = ObjectOrderStore.TryGetOrder(oldAttributes, out int oldOrder);
            bool hasOrder = ObjectOrderStore.TryGetOrder(newAttributes, out int newOrder);
            // Layer, name, group-set and order differences all change where or how the object sits
            // in the tree. Order counts as changed when it appears, disappears or takes a new
            // value.
            if (oldAttributes.LayerIndex != newAttributes.LayerIndex
                || !string.Equals(oldAttributes.Name, newAttributes.Name, StringComparison.Ordinal)
                || !sameGroups
                || hadOrder != hasOrder
                || (hadOrder && oldOrder != newOrder))
            {
                int[] oldGroups = oldAttributes.GetGroupList() ?? Array.Empty<int>();
                int[] newGroups = newAttributes.GetGroupList() ?? Array.Empty<int>();
                int[] groupIndices = oldGroups.Concat(newGroups).Distinct().ToArray();
                // Group impact is set when the group sets differ, or when the object moved layers
                // while belonging to a group. Example: an object in group 3 moved from layer 0 to
                // 2 gives sameGroups true, groupIndices [3], and a flag of true.
                OutlinerStructureChange change = new OutlinerStructureChange()
                    .AddObject(
                        OutlinerStructureChangeKind.ObjectAttributes,
                        objectId,
                        new[] { oldAttributes.LayerIndex, newAttributes.LayerIndex },
                        groupIndices,
                        !sameGroups || (oldAttributes.LayerIndex != newAttributes.LayerIndex && groupIndices.Length > 0));
                NotifyStructureChanged(e.Document, change);
                return;
            }

            // The favorite flag lives in a user string, and raw strings are compared, so any
            // textual change counts even if FavoriteCodec would read both as the same value.
            string oldFavorite = oldAttributes.GetUserString(FavoriteCodec.UserStringKey);
            string newFavorite = newAttributes.GetUserString(FavoriteCodec.UserStringKey);
            if (!string.Equals(oldFavorite, newFavorite, StringComparison.Ordinal))
            {
                NotifyStateChanged(e.Document, new OutlinerStateChange().AddFavoriteObjects(new[] { objectId }));
                return;
            }

            if (oldAttributes.Mode != newAttributes.Mode)
            {
                NotifyStateChanged(e.Document, new OutlinerStateChange().AddObjects(new[] { objectId }));
            }
        }

        private void OnLayerTableChanged(object sender, LayerTableEventArgs e)
        {
            // A current-layer switch for the watched document only raises CurrentLayerChanged and
            // skips all diffing. For another document it falls through and is rejected by the
            // check below.
            if (e.EventType == LayerTableEventType.Current && IsObservedDocument(e.Document))
            {
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            Layer oldLayer = e.OldState;
            Layer newLayer = e.NewState;
            if (!IsObservedDocument(e.Document))
            {
                return;
            }

            // Addition is recognised by its event type, or by a missing old state with a live new
            // state.
            if (e.EventType == LayerTableEventType.Added
                || (oldLayer is null && newLayer is not null && !newLayer.IsDeleted))
            {
                NotifyStructureChanged(e.Document, new OutlinerStructureChange().AddLayerAddition(e.LayerIndex));
                return;
            }

            // A missing state or a changed id, parent or name can reorder or re-nest the tree. The
            // event's index and both state indices are recorded, and a full rebuild is forced
            // anyway.
            if (oldLayer is null
                || newLayer is null
                || oldLayer.Id != newLayer.Id
                || oldLayer.ParentLayerId != newLayer.ParentLayerId
                || !string.Equals(oldLayer.Name, newLayer.Name, StringComparison.Ordinal))
            {
                OutlinerStructureChange change = new OutlinerStructureChange()
                    .AddLayers(OutlinerStructureChangeKind.LayerTable, new[] { e.LayerIndex, oldLayer?.Index ?? -1, newLayer?.Index ?? -1 });
                change.ForceFull(OutlinerStructureChangeKind.LayerTable);
                NotifyStructureChanged(e.Document, change);
                return;
            }

            OutlinerStateChange stateChange = new OutlinerStateChange();
            // Visibility and locking are compared in both their current and persistent forms,
            // because either can change what the row shows.
            if (oldLayer.IsVisible != newLayer.IsVisible
                || oldLayer.PersistentVisibility != newLayer.PersistentVisibility
                || oldLayer.IsLocked != newLayer.IsLocked
                || oldLayer.GetPersistentLocking() != newLayer.GetPersistentLocking())
            {
                stateChange.AddLayers(new[] { newLayer.Id });
            }

            string oldFavorite = oldLayer.GetUserString(FavoriteCodec.UserStringKey);
            string newFavorite = newLayer.GetUserString(FavoriteCodec.UserStringKey);
            // Each layer event that reaches this point records either a favorite entry or a
            // property entry, so a property edit not compared above still triggers a refresh of
            // that layer.
            if (!string.Equals(oldFavorite, newFavorite, StringComparison.Ordinal))
            {
                stateChange.AddFavoriteLayers(new[] { newLayer.Id });
            }
            else
            {
                stateChange.AddLayerProperties(new[] { newLayer.Id });
            }

            NotifyStateChanged(e.Document, stateChange);
        }

        private void OnInstanceDefinitionTableChanged(object sender, InstanceDefinitionTableEventArgs e)
        {
            // Any instance definition change requests a full rebuild. Events from other documents
            // are dropped inside NotifyStructureChanged, since this handler does no filtering of
            // its own.
            NotifyStructureChanged(e.Document, OutlinerStructureChange.Full(OutlinerStructureChangeKind.InstanceDefinition));
        }

        private void OnGroupTableChanged(object sender, GroupTableEventArgs e)
        {
            // The event may carry no document, so the sender and then the active document are
            // tried, through ResolveObservedDocument.
            RhinoDoc document = ResolveObservedDocument(e.Document, sender);
            if (!IsObservedDocument(document))
            {
                return;
            }

            // A negative group index names no single group, so the whole tree is rebuilt.
            // Otherwise the change lists no layers but marks that one group as affected.
            if (e.GroupIndex < 0)
            {
                NotifyStructureChanged(document, OutlinerStructureChange.Full(OutlinerStructureChangeKind.GroupTable));
                return;
            }

            OutlinerStructureChange change = new OutlinerStructureChange()
                .AddLayers(OutlinerStructureChangeKind.GroupTable, Array.Empty<int>());
            change.MarkGroupImpact(new[] { e.GroupIndex });
            NotifyStructureChanged(document, change);
        }

        private void OnObjectSelectionChanged(object sender, RhinoObjectSelectionEventArgs e)
        {
            RhinoObject[] rhinoObjects = e.RhinoObjects ?? Array.Empty<RhinoObject>();
            // The document is looked for in the event args, then in the sender, then in the first
            // non-null object that knows its document.
            RhinoDoc document = e.Document
                ?? sender as RhinoDoc
                ?? rhinoObjects
                    .Where(item => item is not null)
                    .Select(item => item.Document)
                    .Where(item => item is not null)
                    .FirstOrDefault();
            document = ResolveSelectionDocument(document, rhinoObjects);

            if (IsObservedDocument(document))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnAllObjectsDeselected(object sender, RhinoDeselectAllObjectsEventArgs e)
        {
            RhinoDoc document = ResolveSelectionDocument(e.Document ?? sender as RhinoDoc, Array.Empty<RhinoObject>());
            if (IsObservedDocument(document))
            {
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Fallback used when no document could be found. The observed document is returned when
        /// any event object's id is present in its object table, or else when it is the active
        /// document; otherwise null, which the caller treats as foreign. An empty object list, as
        /// in deselect-all, depends only on the active-document test.
        /// </summary>
        private RhinoDoc ResolveSelectionDocument(RhinoDoc document, RhinoObject[] eventObjects)
        {
            if (document is not null)
            {
                return document;
            }

            RhinoDoc observed = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            return observed is not null
                && (eventObjects ?? Array.Empty<RhinoObject>()).Where(item => item is not null)
                    .Any(item => observed.Objects.FindId(item.Id) is not null)
                ? observed
                : RhinoDoc.ActiveDoc?.RuntimeSerialNumber == _documentSerialNumber
                    ? observed
                    : null;
        }

        /// <summary>
        /// Same fallback for group events, which have no objects to match, so only the args, the
        /// sender and the active-document test are used.
        /// </summary>
        private RhinoDoc ResolveObservedDocument(RhinoDoc document, object sender)
        {
            if (document is not null)
            {
                return document;
            }

            if (sender is RhinoDoc senderDoc)
            {
                return senderDoc;
            }

            RhinoDoc observed = RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
            return RhinoDoc.ActiveDoc?.RuntimeSerialNumber == _documentSerialNumber ? observed : null;
        }

        private void OnBeginCommand(object sender, CommandEventArgs e)
        {
            if (e.DocumentRuntimeSerialNumber == _documentSerialNumber)
            {
                _commandRunning = true;
                CommandStarted?.Invoke(this, e);
            }
        }

        /// <summary>
        /// The order is fixed: the flag is cleared before CommandEnded so handlers see no running
        /// command. Pending state is raised before any pending structure change.
        /// </summary>
        private void OnEndCommand(object sender, CommandEventArgs e)
        {
            if (e.DocumentRuntimeSerialNumber != _documentSerialNumber)
            {
                return;
            }

            _commandRunning = false;
            CommandEnded?.Invoke(this, e);
            FlushPendingStateChange();

            // For these four commands the structure changes gathered during the command are thrown
            // away without being raised. Their state changes were already raised by the flush
            // above.
            if (string.Equals(e.CommandEnglishName, "Isolate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.CommandEnglishName, "Unisolate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.CommandEnglishName, "IsolateLock", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.CommandEnglishName, "UnisolateLock", StringComparison.OrdinalIgnoreCase))
            {
                _structureDirtyDuringCommand.Clear();
                return;
            }

            // History commands widen whatever was gathered into a full rebuild of kind History,
            // and this also fills an empty batch so it is raised below.
            if (string.Equals(e.CommandEnglishName, "HistoryPurge", StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.CommandEnglishName, "HistoryUpdate", StringComparison.OrdinalIgnoreCase))
            {
                _structureDirtyDuringCommand.ForceFull(OutlinerStructureChangeKind.History);
            }

            if (_structureDirtyDuringCommand.IsEmpty)
            {
                return;
            }

            // The accumulator is cleared before the event fires. Subscribers receive the clone
            // rather than the shared field.
            OutlinerStructureChange dirty = _structureDirtyDuringCommand.Clone();
            _structureDirtyDuringCommand.Clear();
            StructureChanged?.Invoke(this, dirty);
        }

        /// <summary>
        /// The document comes from the sender or, if that is not a document, from the object
        /// itself. The layer index is -1 when the object or its attributes are missing.
        /// </summary>
        private void NotifyObjectStructureChanged(object sender, RhinoObjectEventArgs e, OutlinerStructureChangeKind kind)
        {
            RhinoObject rhinoObject = e.TheObject;
            RhinoDoc document = sender as RhinoDoc ?? rhinoObject?.Document;
            int[] groupIndices = GetGroupIndices(rhinoObject);
            OutlinerStructureChange change = new OutlinerStructureChange()
                .AddObject(kind, e.ObjectId, new[] { rhinoObject?.Attributes?.LayerIndex ?? -1 }, groupIndices, groupIndices.Length > 0);
            NotifyStructureChanged(document, change);
        }

        /// <summary>
        /// Changes that are null, empty or from another document are dropped. During a command they
        /// are merged into the accumulator instead of being raised.
        /// </summary>
        private void NotifyStructureChanged(RhinoDoc document, OutlinerStructureChange change)
        {
            if (!IsObservedDocument(document) || change is null || change.IsEmpty)
            {
                return;
            }

            if (_commandRunning)
            {
                _structureDirtyDuringCommand.Merge(change);
                return;
            }

            StructureChanged?.Invoke(this, change);
        }

        private void NotifyStateChanged(RhinoDoc document, OutlinerStateChange change)
        {
            if (!IsObservedDocument(document) || change is null || change.IsEmpty)
            {
                return;
            }

            if (_commandRunning)
            {
                _stateDirtyDuringCommand.Merge(change);
                return;
            }

            StateChanged?.Invoke(this, change);
        }

        /// <summary>
        /// The pending changes are copied into a new instance before the shared accumulator is
        /// cleared and the event is raised.
        /// </summary>
        private void FlushPendingStateChange()
        {
            if (_stateDirtyDuringCommand.IsEmpty)
            {
                return;
            }

            OutlinerStateChange dirty = new OutlinerStateChange();
            dirty.Merge(_stateDirtyDuringCommand);
            _stateDirtyDuringCommand.Clear();
            StateChanged?.Invoke(this, dirty);
        }
    }
}
