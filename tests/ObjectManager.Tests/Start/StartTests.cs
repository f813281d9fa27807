/*
 * Runs the plug-in through PluginHost: loading registers its commands, and the ObjectOutliner
 * panel lists layers, groups and objects as indented rows under generic names. The debug commands
 * toggle and print their state, and the perf report counts refreshes. Favourites, group order,
 * collapsed layers and generic names survive a save and reopen. The last test writes plug-in data
 * by hand to check that older chunk versions are read and bad sections are reported and skipped.
 */
using ObjectManager.Outliner;
using Eto.Headless;
using Rhino;
using Rhino.FileIO;
using Rhino.Runtime;
using Rhino.UI;
using Xunit;

namespace ObjectManager.Tests;

public class StartTests
{
    [Fact]
    public void LoadingRegistersTheFiveCommands()
    {
        using var host = new PluginHost();
        HostStandIn.NewDocument();
        // Each toggling command runs twice, so it is switched back afterwards.
        foreach (var command in new[] { "ObjectOutlinerPerfReport", "ObjectOutlinerSelectGroup", "ObjectOutlinerCommandInputDebug", "ObjectOutlinerCommandInputDebug", "ObjectOutlinerDebugMode", "ObjectOutlinerDebugMode", "ObjectOutliner" })
            Assert.True(host.Run(command), command);
        Assert.False(host.Run("NoSuchCommand"));
    }

    [Fact]
    public void ObjectOutlinerShowsLayersGroupsAndObjectsUnderGenericNames()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        // Each nesting level adds two spaces. Details is a child layer of Parts, listed after
        // Parts' group.
        Assert.Equal(
            new[]
            {
                "Parts", "  Group 01", "    Circle.001", "    Circle.002", "  Details", "    Rectangle.001",
                "Frame", "  Housing", "  Polysurface.001", "  Bolt.001"
            },
            PluginHost.Rows(panel));

        // The host closes the panel and later shows the same one again: the tree still follows the document.
        IPanel hosted = panel;
        hosted.PanelHidden(doc.RuntimeSerialNumber, ShowPanelReason.Hide);
        hosted.PanelClosing(doc.RuntimeSerialNumber, false);
        hosted.PanelShown(doc.RuntimeSerialNumber, ShowPanelReason.Show);
        host.Run("Box");
        Assert.Contains("  Box.001", PluginHost.Rows(panel));
    }

    [Fact]
    public void DebugCommandsToggleAndSaySo()
    {
        using var host = new PluginHost();
        HostStandIn.NewDocument();
        // The start state comes from OutlinerDiagnosticMode.IsEnabled but is compared with
        // OutlinerPerformanceRecorder.VerboseDiagnosticsEnabled, so the two must agree before the
        // toggles.
        var wasEnabled = OutlinerDiagnosticMode.IsEnabled;
        host.Run("ObjectOutlinerDebugMode");
        Assert.NotEqual(wasEnabled, OutlinerPerformanceRecorder.VerboseDiagnosticsEnabled);
        host.Run("ObjectOutlinerDebugMode");
        Assert.Equal(wasEnabled, OutlinerPerformanceRecorder.VerboseDiagnosticsEnabled);
        // Both messages build up in the host output over the two runs.
        Assert.Contains(OutlinerStrings.DebugModeEnabled, host.Output.ToString());
        Assert.Contains(OutlinerStrings.DebugModeDisabled, host.Output.ToString());

        host.Run("ObjectOutlinerCommandInputDebug");
        host.Run("ObjectOutlinerCommandInputDebug");
        Assert.Contains("Object Outliner command input diagnostics: enabled", host.Output.ToString());
        Assert.Contains("Object Outliner command input diagnostics: disabled", host.Output.ToString());
    }

    [Fact]
    public void PerfReportSummarisesTheRefreshesThatRan()
    {
        using var host = new PluginHost();
        host.OpenPanel(host.Open(Models.Sample()));
        host.Run("ObjectOutlinerPerfReport");
        // The pattern rejects a count of zero, so opening the panel on the sample must have caused
        // at least one refresh.
        Assert.Matches(@"Object Outliner perf summary: [1-9]\d* refreshes", host.Output.ToString());
    }

    [Fact]
    public void SavingAndReopeningRestoresTheOutlinersData()
    {
        // A fresh temporary directory holds the saved file and is deleted at the end.
        var path = Path.Combine(Directory.CreateTempSubdirectory("outliner-saved").FullName, "saved.3dm");
        Guid groupId, layerId;
        // The first host saves and is disposed before the second opens the file.
        using (var host = new PluginHost())
        {
            var doc = host.Open(Models.Sample());
            var panel = host.OpenPanel(doc);
            // Collapsing Frame and adding a box give the save a collapsed layer and a generated
            // name to keep.
            PluginHost.Tree(panel).Collapse(PluginHost.Row(panel, "Frame"));
            host.Run("Box");
            // The group at index 0 is made a favourite and becomes the only entry in the Parts
            // group order.
            groupId = doc.Groups.FindIndex(0).Id;
            layerId = PanelGestures.Id(panel, "Parts");
            Assert.True(host.Plugin.FavoriteStore.SetFavorites(doc, new[] { groupId }, true));
            Assert.True(host.Plugin.GroupOrderStore.SetSequence(doc, layerId, new[] { groupId }));
            Assert.True(HostStandIn.SaveDocument(doc, path));
        }

        using (var host = new PluginHost())
        {
            var doc = HostStandIn.OpenDocument(path);
            var panel = host.OpenPanel(doc);
            Assert.True(host.Plugin.FavoriteStore.IsFavorite(doc.RuntimeSerialNumber, groupId));
            // The slice key pairs the group with the Parts layer, and its position there is 0.
            Assert.Equal(0, host.Plugin.GroupOrderStore.GetOrders(doc.RuntimeSerialNumber)[new OutlinerGroupSliceKey(groupId, layerId)]);
            var rows = PluginHost.Rows(panel);
            // The collapsed layer stays collapsed and the box keeps its automatic name, which only the
            // outliner's alias store holds.
            Assert.Contains("Frame", rows);
            // Housing sits under Frame, so it is missing only while Frame is collapsed.
            Assert.DoesNotContain("  Housing", rows);
            Assert.Contains("  Box.001", rows);
        }
        Directory.Delete(Path.GetDirectoryName(path), true);
    }

    /// <summary>Writes the plug-in's data beside the model as the host keeps it, then opens the model.</summary>
    private static RhinoDoc OpenWithPlugInData(PluginHost host, Action<BinaryArchiveWriter> write)
    {
        // The model is written first. The plug-in data goes to a separate file at the same path
        // plus PlugInDataSuffix.
        var path = host.NewPath();
        Assert.True(Models.Sample().Write(path, 8));
        var archive = new BinaryArchiveFile(path + HostStandIn.PlugInDataSuffix, BinaryArchiveMode.Write3dm);
        Assert.True(archive.Open());
        archive.Writer.WriteInt(1);
        archive.Writer.WriteGuid(host.Plugin.Id);
        // Inside this chunk the callback writes its own chunk version, followed by the sections
        // that version holds.
        archive.Writer.BeginWrite3dmChunk(HostStandIn.PlugInChunk, 1, 0);
        write(archive.Writer);
        archive.Writer.EndWrite3dmChunk();
        archive.Close();
        return HostStandIn.OpenDocument(path);
    }

    [Fact]
    public void OlderVersionsAreReadAndBadDataIsSkippedWithAMessage()
    {
        using var host = new PluginHost();
        var groupId = Guid.NewGuid();
        void WriteFavourite(BinaryArchiveWriter writer)
        {
            writer.WriteInt(1);
            writer.WriteGuid(groupId);
        }

        // Version 1 holds the favourites alone.
        var doc = OpenWithPlugInData(host, writer =>
        {
            writer.Write3dmChunkVersion(1, 0);
            WriteFavourite(writer);
        });
        Assert.True(host.Plugin.FavoriteStore.IsFavorite(doc.RuntimeSerialNumber, groupId));

        // Bad workspace data (version 2) and bad naming data (version 3) are reported and skipped;
        // the favourites read before them are kept.
        doc = OpenWithPlugInData(host, writer =>
        {
            writer.Write3dmChunkVersion(2, 0);
            WriteFavourite(writer);
            // The 99 sits where the workspace format is read, and the reader rejects it as
            // unsupported.
            writer.WriteInt(99);
        });
        Assert.True(host.Plugin.FavoriteStore.IsFavorite(doc.RuntimeSerialNumber, groupId));
        doc = OpenWithPlugInData(host, writer =>
        {
            writer.Write3dmChunkVersion(3, 0);
            WriteFavourite(writer);
            // Valid workspace data comes before the 99 here, so only the naming section is
            // rejected.
            OutlinerWorkspaceCodec.Write(writer, null);
            writer.WriteInt(99);
        });
        Assert.True(host.Plugin.FavoriteStore.IsFavorite(doc.RuntimeSerialNumber, groupId));
        Assert.Contains("Object Outliner ignored invalid workspace data: Unsupported Object Outliner workspace format.", host.Output.ToString());
        Assert.Contains("Object Outliner ignored invalid naming data: Unsupported Object Outliner naming format.", host.Output.ToString());
        // The rejected sections are reported one by one, and nothing reports the data as damaged.
        Assert.DoesNotContain("damaged", host.Output.ToString());
    }
}
