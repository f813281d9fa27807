/*
 * Formats and writes trace lines to the Rhino command line, but only while the static Enabled
 * switch is set.
 */
using Rhino;

namespace ObjectManager.Outliner
{
    internal static class OutlinerCommandInputDiagnostics
    {
        public static bool Enabled { get; set; }

        public static void WriteLine(string format, params object[] arguments)
        {
            if (!Enabled) return;
            RhinoApp.WriteLine(string.Format(format, arguments));
        }
    }
}
