/*
 * Checks that each layer property can be changed from the layer's cell and from the Properties
 * menu of a selection of layers, each change being one undo step, and that cancelled dialogs
 * change nothing. Property maps a property name to five things: its column, its menu item, the
 * dialog answer queued on HostStandIn before the click, an optional item of the menu the cell
 * opens, and a check that reads the layer. The theory runs the same sequence of clicks once for
 * each property.
 */
using System.Drawing;
using Eto.Forms;
using Eto.Headless;
using ObjectManager.Outliner;
using Rhino;
using Rhino.DocObjects;
using Rhino.Runtime;
using Xunit;
using static ObjectManager.Tests.PanelGestures;
using static ObjectManager.Tests.Properties.PanelUser;

namespace ObjectManager.Tests.Properties;

public class LayerPropertyTests
{
    /// <summary>
    /// Returns the index of the linetype named Dashed in the document's table; SampleWithLinetypes
    /// adds that linetype, so First finds it.
    /// </summary>
    static int Dashed(RhinoDoc doc) => Enumerable.Range(0, doc.Linetypes.Count).First(i => doc.Linetypes[i].Name == "Dashed");

    /// <summary>What a user answers for each property, how the cell and the menu item are named, and how the layer shows it.</summary>
    static (string Cell, string MenuItem, Action<RhinoDoc> Answer, string CellMenuItem, Func<RhinoDoc, Layer, object> Read) Property(string name) => name switch
    {
        "Color" => (OutlinerStrings.LayerColor, OutlinerStrings.ColorDialog, _ => HostStandIn.NextColorDialogAnswer = Color.Red, null, (_, l) => l.Color.ToArgb() == Color.Red.ToArgb()),
        "PrintColor" => (OutlinerStrings.PrintColor, OutlinerStrings.PrintColorDialog, _ => HostStandIn.NextColorDialogAnswer = Color.Blue, null, (_, l) => l.PlotColor.ToArgb() == Color.Blue.ToArgb()),
        "Material" => (OutlinerStrings.Material, OutlinerStrings.MaterialDialog, _ => HostStandIn.NextLayerMaterialDialogAnswer = new Material { Name = "Steel" }, null, (_, l) => l.RenderMaterialIndex >= 0),
        "Linetype" => (OutlinerStrings.Linetype, OutlinerStrings.LinetypeDialog, doc => HostStandIn.NextLinetypeDialogAnswer = Dashed(doc), "Dashed", (doc, l) => l.LinetypeIndex == Dashed(doc)),
        "PrintWidth" => (OutlinerStrings.PrintWidth, OutlinerStrings.PrintWidthDialog, _ => HostStandIn.NextPrintWidthAnswer = 0.5, null, (_, l) => l.PlotWeight == 0.5),
        _ => (OutlinerStrings.SectionStyle, OutlinerStrings.SectionStyleDialog, _ => { }, OutlinerStrings.CreateCustomSectionStyle, (_, l) => l.GetCustomSectionStyle() != null),
    };

    /// <summary>
    /// Read returns a boxed bool, which is why the assertions use Assert.Equal(true, ...).
    /// </summary>
    [Theory]
    [InlineData("Color")]
    [InlineData("PrintColor")]
    [InlineData("Material")]
    [InlineData("Linetype")]
    [InlineData("PrintWidth")]
    [InlineData("SectionStyle")]
    public void ALayerPropertyChangesFromItsCellAndFromThePropertiesMenuInOneUndoStep(string name)
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        var property = Property(name);

        property.Answer(doc);
        // Parts takes the cell edit and stays out of the later selection, so its value shows that
        // this first change survives the later Undo.
        Click(host, panel, "Parts", Column(panel, property.Cell));
        // Linetype and SectionStyle cells open a menu instead of changing the value directly; for
        // SectionStyle nothing is queued, and the CreateCustomSectionStyle item is what sets the
        // style.
        if (property.CellMenuItem != null)
        {
            HeadlessUser.ClickMenuItem(property.CellMenuItem);
            host.Pump();
        }
        Assert.Equal(true, property.Read(doc, Layer(doc, "Parts")));

        // The Properties menu of a selection of two layers changes both.
        Click(host, panel, "Frame");
        // Clicking Frame and then Control-clicking Details selects both layers. The menu is opened
        // on Frame, which is one of the two, so the change applies to both.
        Click(host, panel, "Details", modifiers: Keys.Control);
        // The answer is queued again for the dialog that the menu item opens.
        property.Answer(doc);
        Menu(host, panel, "Frame", property.MenuItem);
        Assert.Equal(true, property.Read(doc, Layer(doc, "Frame")));
        Assert.Equal(true, property.Read(doc, Layer(doc, "Details")));

        // One Undo reverts both Frame and Details, which shows the menu's change was one step.
        // Parts keeps the change made earlier from its cell. For Material, the false reads show
        // the sample layers start without a material index.
        host.Run("Undo");
        Assert.Equal(false, property.Read(doc, Layer(doc, "Frame")));
        Assert.Equal(false, property.Read(doc, Layer(doc, "Details")));
        Assert.Equal(true, property.Read(doc, Layer(doc, "Parts")));
    }

    [Fact]
    public void CancellingAPropertyDialogLeavesTheLayerAsItWas()
    {
        using var host = new PluginHost();
        var doc = host.Open(SampleWithLinetypes());
        var panel = host.OpenPanel(doc);
        var before = Layer(doc, "Frame");
        // No answer is queued, so each of the four dialogs is opened, recorded in DialogsShown in
        // order, and gives the layer nothing.
        foreach (var item in new[] { OutlinerStrings.ColorDialog, OutlinerStrings.MaterialDialog, OutlinerStrings.LinetypeDialog, OutlinerStrings.PrintWidthDialog })
            Menu(host, panel, "Frame", item);

        Assert.Equal(new[] { "ShowColorDialog", "ShowLayerMaterialDialog", "ShowSelectLinetypeDialog", "ShowPrintWidths" }, HostStandIn.DialogsShown);
        var after = Layer(doc, "Frame");
        Assert.Equal(
            (before.Color, before.RenderMaterialIndex, before.LinetypeIndex, before.PlotWeight),
            (after.Color, after.RenderMaterialIndex, after.LinetypeIndex, after.PlotWeight));
        // Nothing changed, so the document must not be marked as modified either.
        Assert.False(doc.Modified);
    }
}
