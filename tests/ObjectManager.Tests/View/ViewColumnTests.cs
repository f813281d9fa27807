/*
 * Checks that the panel's column layout, meaning which columns are shown and in what order,
 * carries over from one PluginHost to the next, and that the chooser popup can restore the
 * defaults. The first host hides Linetype and drags Count. The second host opens the same sample
 * model and must show that layout before resetting it.
 */
using Eto.Forms;
using Eto.Headless;
using Xunit;

namespace ObjectManager.Tests;

public class ViewColumnTests
{
    /// <summary>
    /// Lists the displayed columns in display order. Each column is named by its header tooltip
    /// when it has one, and by its header text otherwise.
    /// </summary>
    private static List<string> Headers(ObjectOutlinerPanel panel) =>
        PluginHost.Tree(panel).DisplayedColumns().Select(column => column.HeaderToolTip ?? column.HeaderText).ToList();

    [Fact]
    public void ColumnLayoutIsSavedInSettingsAndResets()
    {
        List<string> defaults, chosen;
        using (var host = new PluginHost())
        {
            var panel = host.OpenPanel(host.Open(Models.Sample()));
            defaults = Headers(panel);
            var popup = ViewUser.OpenPopup(host, panel, "Choose columns");
            // The name column can't be hidden, so the chooser doesn't offer it.
            Assert.DoesNotContain(popup.FindAll<CheckBox>(), box => box.Text == "Name");
            ViewUser.Tick(host, popup, "Linetype");
            var tree = PluginHost.Tree(panel);
            // Count is dragged to display position 3 and then checked as chosen[3], so the
            // position counts from zero.
            tree.DragHeader(tree.Columns.Single(column => column.HeaderText == "Count"), 3);
            host.Pump();
            chosen = Headers(panel);
            Assert.DoesNotContain("Linetype", chosen);
            Assert.Equal("Count", chosen[3]);
        }
        using (var host = new PluginHost())
        {
            var panel = host.OpenPanel(host.Open(Models.Sample()));
            // A fresh host must already show the layout chosen in the first block.
            Assert.Equal(chosen, Headers(panel));
            var popup = ViewUser.OpenPopup(host, panel, "Choose columns");
            popup.FindAll<Button>().Single(button => button.Text == "Reset column layout").UserClick();
            host.Pump();
            Assert.Equal(defaults, Headers(panel));
            // After the reset the hidden Linetype column is back, and its box in the still-open
            // popup reads checked.
            Assert.True(popup.FindAll<CheckBox>().Single(box => box.Text == "Linetype").Checked);
        }
    }
}
