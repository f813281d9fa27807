/*
 * Checks the plug-in's background behaviour through one PluginHost per test: the names given to
 * copies and command outputs, history relations raised through the relationship hub, favourite and
 * group-order changes under the host's undo, and labels in the host's language. Most tests open
 * the sample model and its panel before acting, so the panel's rows reflect the later commands,
 * then drive the host by command name and read those rows, where leading spaces mark depth.
 * SampleWithNamedCurve supplies a user-named curve for commands that take an input, and Select
 * replaces the document selection before such a command runs.
 */
using Eto.Forms;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

namespace ObjectManager.Tests;

public class BackgroundTests
{
    /// <summary>
    /// Adds a 10-unit line along Y, named "Part", to the sample model, so that commands like
    /// ExtrudeCrv have an input that carries a user name.
    /// </summary>
    internal static File3dm SampleWithNamedCurve()
    {
        var model = Models.Sample();
        model.Objects.AddLine(new Line(Point3d.Origin, new Point3d(0, 10, 0)), new ObjectAttributes { Name = "Part" });
        return model;
    }

    /// <summary>
    /// Clears the selection first so that only the matching objects are picked, selects every
    /// match, and returns the first one; First throws if nothing matches, which fails the test
    /// early.
    /// </summary>
    private static RhinoObject Select(RhinoDoc doc, Func<RhinoObject, bool> match)
    {
        doc.Objects.UnselectAll();
        var selected = doc.Objects.Where(match).ToList();
        foreach (var rhinoObject in selected)
            rhinoObject.Select(true);
        return selected.First();
    }

    [Fact]
    public void CopiesAndCopiedGroupsAreNamedAfterTheirSources()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        Select(doc, o => o.Attributes.Name == "Housing");
        host.Run("Copy");
        // Picks the grouped objects, so this second Copy copies a whole group and yields the
        // copied group row checked below.
        Select(doc, o => o.Attributes.GetGroupList()?.Length > 0);
        host.Run("Copy");

        var rows = PluginHost.Rows(panel);
        Assert.Contains("  Housing Copy.001", rows);
        Assert.Contains("  Group 01 Copy.001", rows);
        // The copied group holds copies of both circles.
        Assert.Equal(2, doc.Groups.GroupMembers(doc.Groups.FindName("Group 01 Copy.001").Index).Length);

        // A copy of one member alone belongs to no group: the group the host made for it is deleted.
        doc.Objects.UnselectAll();
        // Selects a single grouped object, which is one member without the rest of its group.
        doc.Objects.First(o => o.Attributes.GetGroupList()?.Length > 0).Select(true);
        host.Run("Copy");
        // Two groups remain, Group 01 and Group 01 Copy.001, so the group made for the lone copy
        // is gone.
        Assert.Equal(2, doc.Groups.ActiveCount);
        Assert.Contains("  Circle.005", PluginHost.Rows(panel));
    }

    [Fact]
    public void CopiesOfGroupedAndUngroupedCurvesTogetherAreNamedAfterTheirOwnSources()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        PanelGestures.Click(host, panel, "Housing");
        // Control-clicks add to the row selection, so one Copy takes grouped and ungrouped objects
        // together.
        foreach (var row in new[] { "Polysurface.001", "Rectangle.001", "Group 01" })
            PanelGestures.Click(host, panel, row, modifiers: Keys.Control);
        host.Run("Copy");

        var rows = PluginHost.Rows(panel);
        // Takes the two rows after the copied group's row, which are its members at four spaces of
        // indent, and sorts them because the test does not depend on their order.
        Assert.Equal(new[] { "    Circle.003", "    Circle.004" }, rows.Skip(rows.IndexOf("  Group 01 Copy.001") + 1).Take(2).Order());
        Assert.Equal(new[] { "    Rectangle.001", "    Rectangle.002" }, rows.Skip(rows.IndexOf("  Details") + 1).Take(2).Order());
    }

    [Fact]
    public void OutputsOfModellingCommandsAreNamed()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithNamedCurve());
        var panel = host.OpenPanel(doc);
        host.Run("Box");
        // Two runs give two outputs, numbered .001 and .002 in the outliner.
        host.Run("Box");
        Select(doc, o => o.Attributes.Name == "Part");
        host.Run("ExtrudeCrv");

        var rows = PluginHost.Rows(panel);
        Assert.Contains("  Box.001", rows);
        Assert.Contains("  Box.002", rows);
        // An output derived from a user-named input carries its name in the document; a plain
        // operation name is kept only by the outliner.
        Assert.Single(doc.Objects, o => o.Attributes.Name == "Part ExtrudeCrv.001");
        // The outliner name Box.001 is not written to the document's attributes.
        Assert.DoesNotContain(doc.Objects, o => o.Attributes.Name == "Box.001");
    }

    [Fact]
    public void HistoryOfACommandsOutputIsCaptured()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithNamedCurve());
        var observed = new List<OutlinerHistoryModel>();
        // Subscribes before the command runs, so the relations raised while ExtrudeCrv builds its
        // history are collected.
        host.Plugin.RelationshipHub.HistoryObserved += (_, e) => observed.AddRange(e.Relations);
        var input = Select(doc, o => o.Attributes.Name == "Part");
        host.Run("ExtrudeCrv");

        // Single also proves that exactly one object has a history record.
        var output = doc.Objects.Single(o => o.HasHistoryRecord());
        var relation = Assert.Single(observed, model => model.ObjectId == output.Id);
        Assert.Equal(new[] { input.Id }, relation.ParentIds);
    }

    [Fact]
    public void FavouriteAndGroupOrderChangesAreUndoneByTheHostsUndo()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var groupId = doc.Groups.FindIndex(0).Id;
        var layerId = doc.Layers.CurrentLayer.Id;

        // Cleared so that the final Modified check reflects only what happens after this point.
        doc.Modified = false;
        // Both store changes go into one undo record, so a single _Undo reverts both and a single
        // _Redo restores both.
        var record = doc.BeginUndoRecord("favourite and order");
        Assert.True(host.Plugin.FavoriteStore.SetFavorites(doc, new[] { groupId }, true));
        Assert.True(host.Plugin.GroupOrderStore.SetSequence(doc, layerId, new[] { groupId }));
        doc.EndUndoRecord(record);

        host.Run("_Undo");
        Assert.False(host.Plugin.FavoriteStore.IsFavorite(doc.RuntimeSerialNumber, groupId));
        Assert.Empty(host.Plugin.GroupOrderStore.GetOrders(doc.RuntimeSerialNumber));
        host.Run("_Redo");
        Assert.True(host.Plugin.FavoriteStore.IsFavorite(doc.RuntimeSerialNumber, groupId));
        Assert.Single(host.Plugin.GroupOrderStore.GetOrders(doc.RuntimeSerialNumber));
        Assert.True(doc.Modified);

        // Closing the document drops what the stores kept for it.
        HostStandIn.CloseDocument(doc);
        Assert.False(host.Plugin.FavoriteStore.IsFavorite(doc.RuntimeSerialNumber, groupId));
        Assert.Empty(host.Plugin.GroupOrderStore.GetOrders(doc.RuntimeSerialNumber));
    }

    [Fact]
    public void LabelsFollowTheHostsLanguage()
    {
        using var host = new PluginHost();
        // Creates an active document for the command; no panel is opened here.
        HostStandIn.NewDocument();
        try
        {
            // The command runs once under each language id, and the output must hold the label in
            // both languages.
            HostStandIn.SetLanguage(1041);
            host.Run("ObjectOutlinerDebugMode");
            HostStandIn.SetLanguage(1033);
            host.Run("ObjectOutlinerDebugMode");
        }
        finally
        {
            // HostStandIn is static, so the language is reset even when a run throws, and later
            // tests are not left in the other language.
            HostStandIn.SetLanguage(1033);
        }
        var output = host.Output.ToString();
        Assert.Contains("Object Outlinerのデバッグモード", output);
        Assert.Contains("Object Outliner debug mode", output);
    }
}
