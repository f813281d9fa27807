/*
 * Tests the new layer and new sublayer buttons and menu items: where the layer goes, that it is
 * selected and open in the inline editor, how undo takes it back, and when the sublayer button is
 * enabled.
 */
using ObjectManager.Outliner;
using Eto.Forms;
using Eto.Headless;
using Rhino.DocObjects;
using Xunit;

namespace ObjectManager.Tests;

public class LayerEditTests
{
    [Fact]
    public void NewLayerIsAddedSelectedAndOpenedForRename()
    {
        using var user = new EditsUser();
        user.Click(user.ToolButton(OutlinerStrings.NewLayer));
        // A sibling of the current layer, selected and in the inline editor.
        var row = user.Row("Layer 01");
        // A root layer's row has no TreeGridItem parent.
        Assert.Null(row.Parent is TreeGridItem parent ? parent : null);
        Assert.Same(row, user.Tree.SelectedItem);
        // The inline editor is open on the new layer's row.
        Assert.Equal(user.Tree.RowOf(row), user.Tree.EditingCell()?.Row);
        user.Type("Wheels");
        Assert.NotNull(user.Layer("Wheels"));

        // Undo takes back the rename, then the layer.
        user.Host.Run("_Undo");
        user.Host.Run("_Undo");
        Assert.Null(user.Layer("Wheels") ?? user.Layer("Layer 01"));
    }

    [Fact]
    public void RightClickGivesARandomColourAndTheBlankMenuARootLayer()
    {
        using var user = new EditsUser();
        user.Select("Details");
        // Details is selected, so the right-pressed button adds the layer under Details' parent,
        // Parts, with a colour other than the default.
        user.ToolButton(OutlinerStrings.NewLayer).Press(new Eto.Drawing.PointF(5, 5), MouseButtons.Alternate);
        user.Host.Pump();
        var coloured = user.Layer("Layer 01");
        Assert.Equal(user.Layer("Parts").Id, coloured.ParentLayerId);
        Assert.NotEqual(Layer.GetDefaultLayerProperties().Color, coloured.Color);

        // A null name right-clicks the blank area, whose menu adds a root layer and opens it for
        // editing.
        user.Menu(null, OutlinerStrings.NewLayer);
        Assert.Equal(Guid.Empty, user.Layer("Layer 02").ParentLayerId);
        Assert.Equal(user.RowIndex("Layer 02"), user.Tree.EditingCell()?.Row);
    }

    [Fact]
    public void NewSublayerFromToolbarAndLayerMenu()
    {
        using var user = new EditsUser();
        user.Select("Frame");
        user.Click(user.ToolButton(OutlinerStrings.NewSublayer));
        Assert.Equal(user.Layer("Frame").Id, user.Layer("Layer 01").ParentLayerId);
        Assert.Same(user.Row("Layer 01"), user.Tree.SelectedItem);
        Assert.Equal(user.RowIndex("Layer 01"), user.Tree.EditingCell()?.Row);

        user.Menu("Details", OutlinerStrings.NewSublayer);
        Assert.Equal(user.Layer("Details").Id, user.Layer("Layer 02").ParentLayerId);
        Assert.Equal(user.RowIndex("Layer 02"), user.Tree.EditingCell()?.Row);
    }

    [Fact]
    public void NewSublayerNeedsExactlyOneEditableLayer()
    {
        using var user = new EditsUser();
        var button = user.ToolButton(OutlinerStrings.NewSublayer);
        // The button is disabled with nothing selected, with two layers selected, and with only an
        // object selected.
        Assert.False(button.Enabled);
        user.Select("Parts", "Frame");
        Assert.False(button.Enabled);
        user.Select("Housing");
        Assert.False(button.Enabled);
        user.Select("Frame");
        Assert.True(button.Enabled);
    }
}
