/*
 * Rhino plug-in entry point that builds the outliner's stores and coordinators on load, registers
 * a per-document outliner panel, and saves the stores' data inside .3dm files. Writing emits chunk
 * version 4, then favorites, workspace, names and group order in that order; reading branches on
 * the stored major version, so older files stop after the sections they contain. Shutdown disposes
 * the coordinators before the stores and the load monitor they were built from. The two command
 * classes each flip a diagnostic flag and echo the new state.
 */
using System;
using System.Linq;
using ObjectManager.Outliner;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;

namespace ObjectManager;

public class ObjectManagerPlugin : PlugIn
{
    private DocumentLoadMonitor _documentLoadMonitor;
    private FavoriteDocumentStore _favoriteStore;
    private OutlinerWorkspaceDocumentStore _workspaceStore;
    private ObjectAliasDocumentStore _nameStore;
    private GroupOrderDocumentStore _groupOrderStore;
    private OutlinerRelationshipHub _relationshipHub;
    private OutlinerHistoryCaptureCoordinator _historyCaptureCoordinator;
    private ObjectNamingCoordinator _namingCoordinator;

    public ObjectManagerPlugin()
    {
        // Instance is assigned in the constructor, before OnLoad runs, so it can be non-null while
        // the store properties below still return null.
        Instance = this;
    }

    public static ObjectManagerPlugin Instance { get; private set; }

    internal DocumentLoadMonitor DocumentLoadMonitor => _documentLoadMonitor;

    internal FavoriteDocumentStore FavoriteStore => _favoriteStore;

    internal OutlinerWorkspaceDocumentStore WorkspaceStore => _workspaceStore;

    internal ObjectAliasDocumentStore NameStore => _nameStore;

    internal GroupOrderDocumentStore GroupOrderStore => _groupOrderStore;

    internal OutlinerRelationshipHub RelationshipHub => _relationshipHub;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        _documentLoadMonitor = new DocumentLoadMonitor();
        _favoriteStore = new FavoriteDocumentStore();
        _workspaceStore = new OutlinerWorkspaceDocumentStore();
        _nameStore = new ObjectAliasDocumentStore();
        _groupOrderStore = new GroupOrderDocumentStore();
        _relationshipHub = new OutlinerRelationshipHub();
        // Both coordinators receive the same monitor and hub instances that the internal
        // properties expose, so they share that state with the panel and the stores.
        _historyCaptureCoordinator = new OutlinerHistoryCaptureCoordinator(
            _documentLoadMonitor,
            _relationshipHub);
        _namingCoordinator = new ObjectNamingCoordinator(
            _documentLoadMonitor,
            _relationshipHub);
        // PerDoc makes Rhino create a separate panel instance for each open document; the icon
        // string must match the embedded resource name exactly.
        Panels.RegisterPanel(
            this,
            typeof(ObjectOutlinerPanel),
            OutlinerStrings.PanelTitle,
            System.Reflection.Assembly.GetExecutingAssembly(),
            "ObjectManager.EmbeddedResources.object-outliner.ico",
            PanelType.PerDoc);
        return LoadReturnCode.Success;
    }

    protected override bool ShouldCallWriteDocument(FileWriteOptions options)
    {
        // Returning true makes Rhino call WriteDocument on every save, even when the stores hold
        // nothing.
        return true;
    }

    protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
    {
        // Sections are read back sequentially from the same archive, so this version and the write
        // order below must stay in step with the cases in ReadDocument; a new section needs a
        // higher major and a matching case.
        archive.Write3dmChunkVersion(4, 0);
        _favoriteStore?.Write(doc, archive);
        _workspaceStore?.Write(doc, archive);
        _nameStore?.Write(doc, archive);
        _groupOrderStore?.Write(doc, archive);
    }

    protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
    {
        // Only the major number is used; the minor is discarded.
        archive.Read3dmChunkVersion(out var major, out _);
        // For example, a major-2 file reads favorites and workspace and then returns, major 3 adds
        // names, and major 4 adds group order; any other major matches no case and nothing is
        // read.
        switch (major)
        {
            case 1:
                // Version 1 files hold favorites only; unlike the later sections, a favorites read
                // failure is not caught here and propagates to the caller.
                _favoriteStore?.Read(doc, archive);
                return;
            case 2:
            case 3:
            case 4:
                _favoriteStore?.Read(doc, archive);
                try
                {
                    _workspaceStore?.Read(doc, archive);
                }
                catch (Exception ex)
                {
                    // Bad workspace data must not prevent the rest of the
                    // document from loading.
                    RhinoApp.WriteLine(
                        "Object Outliner ignored invalid workspace data: {0}",
                        ex.Message);
                }

                // Version 2 files end after the workspace section.
                if (major < 3)
                {
                    return;
                }

                try
                {
                    _nameStore?.Read(doc, archive);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine(
                        "Object Outliner ignored invalid naming data: {0}", ex.Message);
                }

                // Version 3 files end after the naming section.
                if (major < 4)
                {
                    return;
                }

                try
                {
                    _groupOrderStore?.Read(doc, archive);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine(
                        "Object Outliner ignored invalid group order data: {0}", ex.Message);
                }
                break;
        }
    }

    protected override void OnShutdown()
    {
        // Coordinators are disposed first because they were built on the monitor and hub; the hub
        // itself is only dropped, not disposed.
        _namingCoordinator?.Dispose();
        _namingCoordinator = null;
        _historyCaptureCoordinator?.Dispose();
        _historyCaptureCoordinator = null;
        _relationshipHub = null;
        _groupOrderStore?.Dispose();
        _groupOrderStore = null;
        _nameStore?.Dispose();
        _nameStore = null;
        _workspaceStore?.Dispose();
        _workspaceStore = null;
        _favoriteStore?.Dispose();
        _favoriteStore = null;
        _documentLoadMonitor?.Dispose();
        _documentLoadMonitor = null;
        base.OnShutdown();
    }
}

[System.Runtime.InteropServices.Guid("c3ec7d97-1d4f-4628-b149-0735fcc93b85")]
[CommandStyle(Style.Hidden)]
public sealed class ObjectOutlinerCommandInputDebugCommand : Command
{
    public override string EnglishName => "ObjectOutlinerCommandInputDebug";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Each run flips the static flag, so running the command twice restores the previous
        // state.
        OutlinerCommandInputDiagnostics.Enabled = !OutlinerCommandInputDiagnostics.Enabled;
        RhinoApp.WriteLine(
            "Object Outliner command input diagnostics: {0}",
            OutlinerCommandInputDiagnostics.Enabled ? "enabled" : "disabled");
        return Result.Success;
    }
}

[System.Runtime.InteropServices.Guid("7c239e75-b14f-4f37-849c-7e849275d066")]
public sealed class ObjectOutlinerDebugModeCommand : Command
{
    public override string EnglishName => "ObjectOutlinerDebugMode";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Toggle returns the new state, which selects the message shown.
        var enabled = OutlinerDiagnosticMode.Toggle();
        RhinoApp.WriteLine(enabled ? OutlinerStrings.DebugModeEnabled : OutlinerStrings.DebugModeDisabled);
        return Result.Success;
    }
}
