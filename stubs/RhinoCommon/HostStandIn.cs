// Stand-in for the host program itself (not RhinoCommon): the part of Rhino that a plug-in never calls but
// relies on. The example program and the tests play the host through this one class.
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using Color = System.Drawing.Color;

namespace Rhino.Runtime;

/// <summary>
/// The host's side of the stand-in. Load plug-ins, create, open, save and close documents (with RhinoDoc's
/// document events), raise Idle, and play the user in the host's dialogs. A plug-in's document data is kept
/// beside the .3dm in a Rhino3dm BinaryArchiveFile named model.3dm.plugin (one chunk per plug-in).
/// Exceptions thrown by plug-in code that the host calls (event handlers, commands, panels, document
/// read/write) are caught as Rhino catches them, written to Output and kept in Errors.
/// </summary>
public static class HostStandIn
{
    public const string PlugInDataSuffix = ".plugin";
    public const uint PlugInChunk = 0x40008000;   // an anonymous 3dm chunk holding one plug-in's data
    static readonly List<PlugIn> s_plugIns = new();

    static TextWriter s_output;

    /// <summary>Where RhinoApp.WriteLine writes; the current Console.Out unless set.</summary>
    public static TextWriter Output { get => s_output ?? Console.Out; set => s_output = value; }

    /// <summary>Exceptions caught from plug-in code, oldest first.</summary>
    public static List<Exception> Errors { get; } = new();

    public static IReadOnlyList<PlugIn> PlugIns => s_plugIns;

    /// <summary>Loads a plug-in as Rhino's load path does: creates the commands of its assembly, calls OnLoad, then registers them.</summary>
    public static bool LoadPlugIn(PlugIn plugIn, out string errorMessage)
    {
        errorMessage = "";
        if (plugIn == null || s_plugIns.Contains(plugIn))
        {
            errorMessage = "The plug-in is missing or already loaded.";
            return false;
        }
        var commands = plugIn.GetType().Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Commands.Command)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (Commands.Command)Activator.CreateInstance(t)).ToList();
        string message = "";
        if (plugIn.CallOnLoad(ref message) != LoadReturnCode.Success)
        {
            errorMessage = message;
            return false;
        }
        s_plugIns.Add(plugIn);
        foreach (var command in commands)
        {
            command.PlugIn = plugIn;
            Commands.Command.Registry[command.EnglishName] = command;
        }
        return true;
    }

    /// <summary>A new, unsaved document with a "Default" layer and a few linetypes; it becomes the active document (NewDocument).</summary>
    public static RhinoDoc NewDocument()
    {
        var model = new File3dm();
        foreach (var (name, segments) in new[] { ("Dashed", new[] { 1.0, -0.5 }), ("Dots", new[] { 0.0, -0.5 }), ("Hidden", new[] { 0.5, -0.25 }), ("Center", new[] { 2.0, -0.5, 0.5, -0.5 }) })
        {
            var linetype = new Linetype { Name = name };
            linetype.SetSegments(segments);
            model.AllLinetypes.Add(linetype);
        }
        var doc = new RhinoDoc(model, null);
        doc.Load();
        RhinoDoc.ActiveDoc = doc;
        doc.RaiseDocumentEvent(RhinoDoc.DocumentEvent.New);
        return doc;
    }

    /// <summary>
    /// Opens a .3dm into a new document that becomes the active one: BeginOpenDocument, the model, the plug-ins'
    /// ReadDocument from model.3dm.plugin when that file exists, EndOpenDocument, EndOpenDocumentInitialViewUpdate.
    /// </summary>
    public static RhinoDoc OpenDocument(string path)
    {
        path = Path.GetFullPath(path);
        var model = File3dm.Read(path) ?? throw new IOException($"Cannot read {path}.");
        var doc = new RhinoDoc(model, path);
        RhinoDoc.ActiveDoc = doc;
        doc.RaiseDocumentEvent(RhinoDoc.DocumentEvent.BeginOpen, path);
        doc.Load();
        ReadPlugInData(doc, path + PlugInDataSuffix);
        doc.Modified = false;
        doc.RaiseDocumentEvent(RhinoDoc.DocumentEvent.EndOpen, path);
        doc.RaiseDocumentEvent(RhinoDoc.DocumentEvent.EndOpenInitialViewUpdate, path);
        return doc;
    }

    static void ReadPlugInData(RhinoDoc doc, string file)
    {
        if (!File.Exists(file))
            return;
        var archive = new BinaryArchiveFile(file, BinaryArchiveMode.Read3dm);
        if (!archive.Open())
        {
            RhinoApp.WriteLine($"Cannot open the plug-in data {file}.");
            return;
        }
        try
        {
            var reader = archive.Reader;
            int count = reader.ReadInt();
            for (int i = 0; i < count; i++)
            {
                var id = reader.ReadGuid();
                if (!reader.BeginRead3dmChunk(PlugInChunk, out _, out _))
                    throw new BinaryArchiveException("missing plug-in chunk");
                if (s_plugIns.FirstOrDefault(p => p.Id == id) is { } plugIn)
                    Guard(() => plugIn.CallReadDocument(doc, reader, new FileReadOptions()));
                reader.EndRead3dmChunk(true);
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"The plug-in data in {file} is damaged: {ex.Message}");
        }
        finally
        {
            archive.Close();
        }
    }

    /// <summary>
    /// Saves the document (to path, or where it was opened or last saved): BeginSaveDocument, the .3dm, the plug-ins'
    /// WriteDocument into model.3dm.plugin for those whose ShouldCallWriteDocument is true (the file is removed when
    /// none is), EndSaveDocument. Modified is false afterwards.
    /// </summary>
    public static bool SaveDocument(RhinoDoc doc, string path = null)
    {
        path = Path.GetFullPath(path ?? doc.Path ?? throw new ArgumentException("The document has no file yet; give a path."));
        doc.RaiseDocumentEvent(RhinoDoc.DocumentEvent.BeginSave, path);
        bool written = false;
        try
        {
            written = doc.Write(path) && WritePlugInData(doc, path + PlugInDataSuffix);
        }
        finally
        {
            doc.RaiseDocumentEvent(RhinoDoc.DocumentEvent.EndSave, path);
        }
        if (written)
        {
            doc.Path = path;
            doc.Modified = false;
        }
        return written;
    }

    static bool WritePlugInData(RhinoDoc doc, string file)
    {
        var options = new FileWriteOptions();
        var writers = s_plugIns.Where(p =>
        {
            bool write = false;
            Guard(() => write = p.CallShouldCallWriteDocument(options));
            return write;
        }).ToList();
        File.Delete(file);
        if (writers.Count == 0)
            return true;
        var archive = new BinaryArchiveFile(file, BinaryArchiveMode.Write3dm);
        if (!archive.Open())
            return false;
        try
        {
            archive.Writer.WriteInt(writers.Count);
            foreach (var plugIn in writers)
            {
                archive.Writer.WriteGuid(plugIn.Id);
                archive.Writer.BeginWrite3dmChunk(PlugInChunk, 1, 0);
                Guard(() => plugIn.CallWriteDocument(doc, archive.Writer, options));
                archive.Writer.EndWrite3dmChunk();
            }
        }
        finally
        {
            archive.Close();
        }
        return true;
    }

    /// <summary>Closes the document: a waiting command is cancelled, its panels get PanelClosing(serial, true), then CloseDocument.</summary>
    public static void CloseDocument(RhinoDoc doc)
    {
        if (doc == null || RhinoDoc.FromRuntimeSerialNumber(doc.RuntimeSerialNumber) == null)
            return;
        doc.IsClosing = true;
        HostCommands.Finish(doc, cancel: true);
        Panels.DocumentClosing(doc.RuntimeSerialNumber);
        doc.RaiseDocumentEvent(RhinoDoc.DocumentEvent.Close);
        doc.Unregister();
    }

    /// <summary>Raises RhinoApp.Idle, as Rhino does when it has nothing else to do.</summary>
    public static void RaiseIdle() => RhinoApp.RaiseIdle();

    /// <summary>Sets the interface language (for example 1041 Japanese, 1033 English) and raises RhinoApp.AppSettingsChanged.</summary>
    public static bool SetLanguage(int languageId)
    {
        bool set = Localization.SetLanguageId(languageId);
        RhinoApp.RaiseAppSettingsChanged();
        return set;
    }

    /// <summary>Ends the session: closes every document, calls the plug-ins' OnShutdown and forgets plug-ins, their commands and panels, dialog answers and errors. Saved plug-in settings are kept.</summary>
    public static void Shutdown()
    {
        foreach (var doc in RhinoDoc.OpenDocuments(true))
            CloseDocument(doc);
        foreach (var plugIn in Enumerable.Reverse(s_plugIns).ToList())
            Guard(plugIn.CallOnShutdown);
        s_plugIns.Clear();
        foreach (var name in Commands.Command.Registry.Where(e => e.Value.PlugIn != null).Select(e => e.Key).ToList())
            Commands.Command.Registry.Remove(name);
        Panels.Reset();
        ColorAnswer = null;
        LinetypeAnswer = LayerAnswer = null;
        PrintWidthAnswer = null;
        NextLayerMaterialDialogAnswer = null;
        DialogsShown.Clear();
        Errors.Clear();
        FocusedDocument = null;
        Busy = false;
    }

    // ---- the user's answers to the host's dialogs: each is used by the next call of its dialog; null means the user cancels ----
    internal static Color? ColorAnswer;
    internal static int? LinetypeAnswer, LayerAnswer;
    internal static double? PrintWidthAnswer;

    /// <summary>The colour Dialogs.ShowColorDialog returns next.</summary>
    public static Color? NextColorDialogAnswer { get => ColorAnswer; set => ColorAnswer = value; }
    /// <summary>The linetype index Dialogs.ShowSelectLinetypeDialog returns next.</summary>
    public static int? NextLinetypeDialogAnswer { get => LinetypeAnswer; set => LinetypeAnswer = value; }
    /// <summary>The layer index Dialogs.ShowSelectLayerDialog returns next.</summary>
    public static int? NextSelectLayerDialogAnswer { get => LayerAnswer; set => LayerAnswer = value; }
    /// <summary>The width Dialogs.ShowPrintWidths returns next.</summary>
    public static double? NextPrintWidthAnswer { get => PrintWidthAnswer; set => PrintWidthAnswer = value; }
    /// <summary>The material Dialogs.ShowLayerMaterialDialog gives the layers next.</summary>
    public static Material NextLayerMaterialDialogAnswer { get; set; }
    /// <summary>The names of the dialogs shown so far (e.g. "ShowColorDialog"), oldest first.</summary>
    public static List<string> DialogsShown { get; } = new();

    internal static T? TakeAnswer<T>(ref T? answer, string dialog) where T : struct
    {
        DialogsShown.Add(dialog);
        var value = answer;
        answer = null;
        return value;
    }

    // ---- what the host shows ----
    /// <summary>The box the document's active viewport was last zoomed to (ZoomBoundingBox), or null.</summary>
    public static BoundingBox? LastZoomBoundingBox(RhinoDoc doc) => doc?.Views.ActiveView?.ActiveViewport.ZoomedTo;
    /// <summary>How many times the document's views were redrawn.</summary>
    public static int RedrawCount(RhinoDoc doc) => doc?.Views.Sum(v => v.RedrawCount) ?? 0;
    /// <summary>The document whose main window was last given the focus (RhinoApp.SetFocusToMainWindow).</summary>
    public static RhinoDoc FocusedDocument { get; internal set; }

    /// <summary>While true the host is busy (as with another script or a modal window of its own) and RhinoApp.RunScript runs nothing and answers false.</summary>
    public static bool Busy { get; set; }

    // ---- calling plug-in code ----
    internal static void Invoke<T>(EventHandler<T> handler, object sender, T e)
    {
        if (handler != null)
            foreach (EventHandler<T> h in handler.GetInvocationList())
                Guard(() => h(sender, e));
    }

    internal static void Invoke(EventHandler handler, object sender, EventArgs e)
    {
        if (handler != null)
            foreach (EventHandler h in handler.GetInvocationList())
                Guard(() => h(sender, e));
    }

    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Report(ex);
        }
    }

    internal static void Report(Exception ex)
    {
        Errors.Add(ex);
        Output.WriteLine($"An exception occurred in plug-in code: {ex.GetType().Name}: {ex.Message}");
    }
}
