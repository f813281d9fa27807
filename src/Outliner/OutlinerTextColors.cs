/*
 * Supplies text colours for outliner rows: a fixed link colour, and Rhino's paint colour for
 * enabled or disabled text. If reading the Rhino setting throws, it falls back to Eto system
 * colours.
 */
using Eto.Drawing;
using Rhino.ApplicationSettings;

namespace ObjectManager.Outliner
{
    internal static class OutlinerTextColors
    {
        public static Color Link => Color.FromArgb(50, 132, 214, 255);

        public static Color GetText(bool disabled = false)
        {
            try
            {
                var paintColor = disabled
                    ? PaintColor.TextDisabled
                    : PaintColor.TextEnabled;
                var color = AppearanceSettings.GetPaintColor(paintColor, true);
                return Color.FromArgb(color.R, color.G, color.B, color.A);
            }
            catch
            {
                return disabled ? SystemColors.DisabledText : SystemColors.ControlText;
            }
        }
    }
}
