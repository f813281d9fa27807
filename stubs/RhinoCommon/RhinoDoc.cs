// Stand-in for the host program's RhinoCommon API: Rhino.RhinoDoc (the open documents, their tables,
// tolerances, command state, undo records and the static document events) and the document event arguments.
// The model itself lives in a Rhino3dm File3dm; this class adds what the running host keeps around it.
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Rhino;

public sealed class RhinoDoc
{
    const string HostSection = "RhinoCommonStandIn";
    static uint s_nextSerial, s_nextUndoSerial;
    static readonly List<RhinoDoc> s_open = new();

    internal RhinoDoc(File3dm model, string path)
    {
        RuntimeSerialNumber = ++s_nextSerial;
        Model = model;
        Path = path;
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Groups = new GroupTable(this);
        Linetypes = new LinetypeTable(this);
        InstanceDefinitions = new InstanceDefinitionTable(this);
        Views = new ViewTable(this);
        s_open.Add(this);
    }

    /// <summary>The document's model: layers, objects, groups, block definitions, linetypes, settings.</summary>
    internal File3dm Model { get; }

    public static RhinoDoc ActiveDoc { get; set; }
    public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber) => s_open.Find(d => d.RuntimeSerialNumber == serialNumber);
    /// <summary>
    /// This stub ignores includeHeadless and returns every open document, whereas Rhino leaves out
    /// headless documents when it is false.
    /// </summary>
    public static IEnumerable<RhinoDoc> OpenDocuments(bool includeHeadless) => s_open.ToArray();

    public uint RuntimeSerialNumber { get; }
    public string Path { get; internal set; }
    public string Name => Path == null ? null : System.IO.Path.GetFileName(Path);
    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public GroupTable Groups { get; }
    public LinetypeTable Linetypes { get; }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public ViewTable Views { get; }
    public bool IsClosing { get; internal set; }
    public bool IsCommandRunning => CommandDepth > 0;
    public bool Modified { get; set; }
    public double ModelAbsoluteTolerance { get => Model.Settings.ModelAbsoluteTolerance; set => Model.Settings.ModelAbsoluteTolerance = value; }
    public double ModelAngleToleranceRadians { get => Model.Settings.ModelAngleToleranceRadians; set => Model.Settings.ModelAngleToleranceRadians = value; }

    // Host state around the model.
    internal int CommandDepth;
    internal GetObject ActiveGetter;            // the getter of the host command running now
    internal Command ActiveGetterOwner;
    internal HostCommands.Waiting Waiting;      // a host command waiting in its getter for input
    internal readonly Dictionary<Guid, Guid[]> History = new();   // History records: child id -> parent ids
    internal readonly List<Guid> IsolatedHidden = new(), IsolatedLocked = new();

    // ---- undo ----
    sealed class UndoRecord
    {
        public uint Serial;
        public string Description;
        public readonly List<Action> Undo = new();
    }

    UndoRecord _open;      // the record opened by BeginUndoRecord (a command's or a plug-in's)
    UndoRecord _capture;   // where changes are recorded now: _open, or the redo/undo record that _Undo/_Redo builds
    readonly List<UndoRecord> _undoStack = new(), _redoStack = new();

    public bool UndoRecordingEnabled { get; set; } = true;
    public uint CurrentUndoRecordSerialNumber => _open?.Serial ?? 0;

    /// <summary>Opens an undo record; 0 when recording is off or a record is already open (changes then go to that one).</summary>
    public uint BeginUndoRecord(string description)
    {
        if (!UndoRecordingEnabled || _capture != null)
            return 0;
        _open = _capture = new UndoRecord { Serial = ++s_nextUndoSerial, Description = description };
        Command.RaiseUndoRedo(this, new UndoRedoEventArgs(_open.Serial, beginRecording: true));
        return _open.Serial;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber)
    {
        if (_open == null || _open.Serial != undoRecordSerialNumber)
            return false;
        Command.RaiseUndoRedo(this, new UndoRedoEventArgs(undoRecordSerialNumber, beforeEndRecording: true));
        var record = _open;
        _open = _capture = null;
        if (record.Undo.Count > 0)
        {
            _undoStack.Add(record);
            _redoStack.Clear();
        }
        Command.RaiseUndoRedo(this, new UndoRedoEventArgs(undoRecordSerialNumber, endRecording: true));
        return true;
    }

    public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> handler) => AddCustomUndoEvent(description, handler, null);

    /// <summary>Adds a handler to the record being recorded; _Undo and _Redo call it with the tag.</summary>
    public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> handler, object tag)
    {
        if (handler == null || _capture == null || !UndoRecordingEnabled)
            return false;
        _capture.Undo.Add(() => HostStandIn.Invoke(handler, this, new CustomUndoEventArgs(this, description, tag)));
        return true;
    }

    /// <summary>Every change to the document comes through here with the action that reverses it.</summary>
    internal void Changed(Action undo)
    {
        Modified = true;
        if (_capture != null && UndoRecordingEnabled)
            _capture.Undo.Add(undo);
    }

    /// <summary>Runs the newest undo (or redo) record backwards; what that changes becomes the record for the other direction.</summary>
    internal bool UndoRedo(bool redo)
    {
        var stack = redo ? _redoStack : _undoStack;
        if (stack.Count == 0 || _capture != null)
            return false;
        var record = stack[^1];
        stack.RemoveAt(stack.Count - 1);
        var opposite = new UndoRecord { Serial = ++s_nextUndoSerial, Description = record.Description };
        Command.RaiseUndoRedo(this, new UndoRedoEventArgs(record.Serial, beginUndo: !redo, beginRedo: redo));
        _capture = opposite;
        try
        {
            for (int i = record.Undo.Count - 1; i >= 0; i--)
                record.Undo[i]();
        }
        finally
        {
            _capture = null;
        }
        (redo ? _undoStack : _redoStack).Add(opposite);
        Command.RaiseUndoRedo(this, new UndoRedoEventArgs(record.Serial, endUndo: !redo, endRedo: redo));
        return true;
    }

    // ---- loading and writing the model ----
    internal void Load()
    {
        if (!Enumerable.Range(0, Model.AllLayers.Count).Any(i => Model.AllLayers.FindIndex(i) != null))
            Model.AllLayers.Add(new Layer { Name = "Default" });
        Objects.Load();
        Layers.Load(ReadIds("LayerOrder"), ReadIds("CurrentLayer").FirstOrDefault());
        foreach (var entry in (HostString("History") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(':');
            History[Guid.Parse(parts[0])] = ParseIds(parts[1]);
        }
        IsolatedHidden.AddRange(ReadIds("IsolateHidden"));
        IsolatedLocked.AddRange(ReadIds("IsolateLocked"));
    }

    string HostString(string entry) => Model.Strings.GetValue(HostSection, entry) is { Length: > 0 } s ? s : null;
    Guid[] ReadIds(string entry) => ParseIds(HostString(entry));
    static Guid[] ParseIds(string text) => (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToArray();
    static string Join(IEnumerable<Guid> ids) => string.Join(",", ids);

    /// <summary>Writes a copy of the model: deleted layers and groups dropped, objects in document order, host state as document strings.</summary>
    internal bool Write(string path)
    {
        // Deleted layers and groups go by their ids while the model is copied, so that reading the copy
        // renames no live one that has the same name.
        var deletedLayers = Layers.DeletedIndices().Select(Model.AllLayers.FindIndex).Select(l => (Item: l, l.Name)).ToList();
        var deletedGroups = Groups.DeletedIndices().Select(Model.AllGroups.FindIndex).Select(g => (Item: g, g.Name)).ToList();
        deletedLayers.ForEach(l => l.Item.Name = l.Item.Id.ToString("N"));
        deletedGroups.ForEach(g => g.Item.Name = g.Item.Id.ToString("N"));
        byte[] bytes;
        try
        {
            bytes = Model.ToByteArray();
        }
        finally
        {
            deletedLayers.ForEach(l => l.Item.Name = l.Name);
            deletedGroups.ForEach(g => g.Item.Name = g.Name);
        }
        using var copy = File3dm.FromByteArray(bytes);
        foreach (var o in Objects.AllObjects.Where(o => !o.IsDeleted && !o.IsInstanceDefinitionGeometry))
        {
            copy.Objects.Delete(o.Id);
            copy.Objects.Add(o.StoredGeometry, o.StoredAttributes);
        }
        // Unlike Rhino, the stub saves the current layer, layer order, History records and isolate
        // lists as document strings under HostSection in the saved file. Load reads them back from
        // there.
        copy.Strings.SetString(HostSection, "CurrentLayer", Layers.CurrentLayer?.Id.ToString() ?? "");
        copy.Strings.SetString(HostSection, "LayerOrder", Join(Layers.GetSorted().Select(i => Layers[i].Id)));
        copy.Strings.SetString(HostSection, "History", string.Join(";", History.Where(h => Objects.FindId(h.Key) != null).Select(h => h.Key + ":" + Join(h.Value))));
        copy.Strings.SetString(HostSection, "IsolateHidden", Join(IsolatedHidden));
        copy.Strings.SetString(HostSection, "IsolateLocked", Join(IsolatedLocked));
        foreach (int index in Layers.DeletedIndices().OrderByDescending(i => i))
            copy.AllLayers.Delete(index);
        foreach (int index in Groups.DeletedIndices().OrderByDescending(i => i))
            copy.AllGroups.Delete(index);
        return copy.Write(path, 8);
    }

    internal void Unregister()
    {
        s_open.Remove(this);
        if (ActiveDoc == this)
            ActiveDoc = s_open.LastOrDefault();
    }

    // ---- events ----
#pragma warning disable CS0067 // no command of this host replaces geometry or purges deleted objects
    public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject, DeleteRhinoObject, UndeleteRhinoObject, PurgeRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
#pragma warning restore CS0067
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
    public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects, DeselectObjects;
    public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
    public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
    public static event EventHandler<RhinoAfterTransformObjectsEventArgs> AfterTransformObjects;
    public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
    public static event EventHandler<GroupTableEventArgs> GroupTableEvent;
    public static event EventHandler<InstanceDefinitionTableEventArgs> InstanceDefinitionTableEvent;
    public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument, EndOpenDocument, EndOpenDocumentInitialViewUpdate;
    public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument, EndSaveDocument;
    public static event EventHandler<DocumentEventArgs> NewDocument, CloseDocument;

    internal enum ObjectEvent { Added, Deleted, Undeleted }

    internal void RaiseObjectEvent(ObjectEvent kind, RhinoObject o) =>
        HostStandIn.Invoke(kind switch { ObjectEvent.Added => AddRhinoObject, ObjectEvent.Deleted => DeleteRhinoObject, _ => UndeleteRhinoObject },
            this, new RhinoObjectEventArgs(o));
    internal void RaiseModifyAttributes(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
        HostStandIn.Invoke(ModifyObjectAttributes, this, new RhinoModifyObjectAttributesEventArgs(this, o, oldAttributes, newAttributes));
    internal void RaiseSelection(bool selected, RhinoObject[] objects) =>
        HostStandIn.Invoke(selected ? SelectObjects : DeselectObjects, this, new RhinoObjectSelectionEventArgs(this, objects, selected));
    internal void RaiseDeselectAll(int count) => HostStandIn.Invoke(DeselectAllObjects, this, new RhinoDeselectAllObjectsEventArgs(this, count));
    internal void RaiseBeforeTransform(RhinoObject[] objects, bool copy, uint id) =>
        HostStandIn.Invoke(BeforeTransformObjects, this, new RhinoTransformObjectsEventArgs(objects, copy, id));
    internal void RaiseAfterTransform(uint id) => HostStandIn.Invoke(AfterTransformObjects, this, new RhinoAfterTransformObjectsEventArgs(id));
    internal void RaiseLayerEvent(LayerTableEventType type, int index, Layer oldState, Layer newState) =>
        HostStandIn.Invoke(LayerTableEvent, this, new LayerTableEventArgs(this, type, index, oldState, newState));
    internal void RaiseGroupEvent(GroupTableEventType type, int index) => HostStandIn.Invoke(GroupTableEvent, this, new GroupTableEventArgs(this, type, index));
    internal void RaiseInstanceDefinitionEvent(InstanceDefinitionTableEventType type, int index) =>
        HostStandIn.Invoke(InstanceDefinitionTableEvent, this, new InstanceDefinitionTableEventArgs(this, type, index));

    internal enum DocumentEvent { BeginOpen, EndOpen, EndOpenInitialViewUpdate, BeginSave, EndSave, New, Close }

    internal void RaiseDocumentEvent(DocumentEvent kind, string fileName = null)
    {
        switch (kind)
        {
            case DocumentEvent.BeginOpen or DocumentEvent.EndOpen or DocumentEvent.EndOpenInitialViewUpdate:
                var handler = kind == DocumentEvent.BeginOpen ? BeginOpenDocument : kind == DocumentEvent.EndOpen ? EndOpenDocument : EndOpenDocumentInitialViewUpdate;
                // Merge and Reference are always false in this stub because it only opens whole
                // documents. Rhino sets them when a file is imported or attached as a worksession
                // reference.
                HostStandIn.Invoke(handler, this, new DocumentOpenEventArgs(this, fileName, merge: false, reference: false));
                break;
            case DocumentEvent.BeginSave or DocumentEvent.EndSave:
                // ExportSelected is always false in this stub, whereas Rhino sets it to true for
                // an Export Selected save.
                HostStandIn.Invoke(kind == DocumentEvent.BeginSave ? BeginSaveDocument : EndSaveDocument, this, new DocumentSaveEventArgs(this, fileName, exportSelected: false));
                break;
            default:
                HostStandIn.Invoke(kind == DocumentEvent.New ? NewDocument : CloseDocument, this, new DocumentEventArgs(this));
                break;
        }
    }
}

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc doc)
    {
        Document = doc;
        DocumentSerialNumber = doc.RuntimeSerialNumber;
    }

    public RhinoDoc Document { get; }
    public uint DocumentSerialNumber { get; }
}

public class DocumentOpenEventArgs : DocumentEventArgs
{
    internal DocumentOpenEventArgs(RhinoDoc doc, string fileName, bool merge, bool reference) : base(doc)
    {
        FileName = fileName;
        Merge = merge;
        Reference = reference;
    }

    public string FileName { get; }
    public bool Merge { get; }
    public bool Reference { get; }
}

public class DocumentSaveEventArgs : DocumentEventArgs
{
    internal DocumentSaveEventArgs(RhinoDoc doc, string fileName, bool exportSelected) : base(doc)
    {
        FileName = fileName;
        ExportSelected = exportSelected;
    }

    public string FileName { get; }
    public bool ExportSelected { get; }
}
