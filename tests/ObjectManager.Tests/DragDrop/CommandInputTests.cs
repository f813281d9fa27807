/*
 * Checks that clicking panel rows while a host command waits for objects hands those objects to
 * the command's active GetObject. It also checks that picks refused because the object or group
 * changed between press and release are reported in the panel's labels and in the debug trace
 * written to the host output.
 */
using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.Input.Custom;
using Xunit;
using static ObjectManager.Tests.PanelGestures;

namespace ObjectManager.Tests;

public class CommandInputTests
{
    /// <summary>
    /// Joins the text of every label in the panel, so a status message is found wherever it is
    /// shown.
    /// </summary>
    static string Status(ObjectOutlinerPanel panel) => string.Join("|", panel.FindAll<Label>().Select(label => label.Text));

    [Fact]
    public void ClickingRowsWhileACommandWaitsHandsItTheObjectAndTheGroupsMembers()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        var count = doc.Objects.Count;
        Assert.True(host.Run("ExtrudeCrv"));
        var getter = GetObject.ActiveGetObject(doc);
        Assert.NotNull(getter);

        Click(host, panel, "Rectangle.001");
        Assert.Equal(1, getter.ObjectCount);
        Click(host, panel, "Group 01");
        // Clicking the group adds its two members to the rectangle: 1 + 2 = 3.
        Assert.Equal(3, getter.ObjectCount);

        Assert.True(host.Run("Enter"));
        Assert.Null(GetObject.ActiveGetObject(doc));
        // Enter ends the command, which adds one extrusion per picked curve: three new objects.
        Assert.Equal(count + 3, doc.Objects.Count);
    }

    [Fact]
    public void RefusedPicksSayWhyInTheStatusAndTheTrace()
    {
        using var host = new PluginHost();
        var doc = host.Open(Models.Sample());
        var panel = host.OpenPanel(doc);
        var tree = PluginHost.Tree(panel);
        // The same command toggles the trace, so running it again in finally switches it off even
        // when an assertion fails.
        Assert.True(host.Run("ObjectOutlinerCommandInputDebug"));
        try
        {
            Assert.True(host.Run("ExtrudeCrv"));
            Click(host, panel, "Rectangle.001");
            // Picked, it is selected: a second pick is still handed on.
            Click(host, panel, "Rectangle.001");
            Assert.DoesNotContain("command input:", Status(panel));

            // The object is locked, or the object or the group goes, between the press and the release.
            tree.Press(DragUser.At(panel, "Housing"));
            Assert.True(doc.Objects.Lock(Id(panel, "Housing"), true));
            tree.Release(DragUser.At(panel, "Housing"));
            Assert.Contains("command input: unavailable-object", Status(panel));
            // Pumping lets the panel finish its queued work before the next press.
            host.Pump();

            tree.Press(DragUser.At(panel, "Circle.001"));
            doc.Objects.Delete(Id(panel, "Circle.001"), true);
            tree.Release(DragUser.At(panel, "Circle.001"));
            Assert.Contains("command input: missing-object", Status(panel));
            host.Pump();

            tree.Press(DragUser.At(panel, "Group 01"));
            Assert.True(doc.Groups.Delete(0));
            tree.Release(DragUser.At(panel, "Group 01"));
            Assert.Contains("command input: missing-group", Status(panel));
            host.Pump();
            // The rectangle picked twice still counts once, and the three refused picks added
            // nothing, so one object remains.
            Assert.Equal(1, GetObject.ActiveGetObject(doc).ObjectCount);
            Assert.Contains("[result]: status=Rejected, reason=missing-object", host.Output.ToString());
            Assert.Contains("[result]: status=Dispatched", host.Output.ToString());
        }
        finally
        {
            host.Run("ObjectOutlinerCommandInputDebug");
        }
    }
}
