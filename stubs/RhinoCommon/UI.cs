// Stand-in for the host program's RhinoCommon API: Rhino.UI (IPanel, Panels, Dialogs) and
// Rhino.ApplicationSettings (AppearanceSettings paint colours). Panels are created per document by their
// (uint documentSerialNumber) constructor. Dialogs show nothing: each answers "cancel" unless the one playing
// the user set the answer for the next call in HostStandIn (NextColorDialogAnswer and so on).
using System.Drawing;
using System.Reflection;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show = 0, Hide = 1, HideOnDeactivate = 2, ShowOnDeactivate = 3 }

    public enum PanelType { PerDoc = 0, System = 1 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        sealed record Registration(PlugIn PlugIn, string Caption, PanelType Type);

        sealed class Instance
        {
            public object Panel;
            public bool Visible;
        }

        static readonly Dictionary<Type, Registration> s_registered = new();
        static readonly Dictionary<(Type, uint), Instance> s_instances = new();

        public static string EtoPanelStyleName => "rhino.etopanel";

        /// <summary>
        /// This stub ignores the icon assembly and resource id; Rhino uses them for the panel's
        /// icon.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type type, string caption, Assembly iconAssembly, string iconResourceId, PanelType panelType) =>
            s_registered[type] = new Registration(plugin, caption, panelType);

        public static void OpenPanel(Type panelType) => OpenPanel(panelType, true);

        /// <summary>Opens the panel on the active document: creates it if needed, then shows it (PanelShown).</summary>
        public static void OpenPanel(Type panelType, bool immediateCreate)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null || panelType == null || !s_registered.TryGetValue(panelType, out var registration))
                return;
            uint serial = doc.RuntimeSerialNumber;
            var key = (panelType, registration.Type == PanelType.PerDoc ? serial : 0u);
            if (!s_instances.TryGetValue(key, out var instance))
            {
                object panel;
                try
                {
                    panel = registration.Type == PanelType.PerDoc ? Activator.CreateInstance(panelType, serial) : Activator.CreateInstance(panelType);
                }
                catch (TargetInvocationException ex)
                {
                    HostStandIn.Report(ex.InnerException ?? ex);
                    return;
                }
                s_instances[key] = instance = new Instance { Panel = panel };
            }
            if (instance.Visible)
                return;
            instance.Visible = true;
            (instance.Panel as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
        }

        /// <summary>Closes the active document's panel: PanelHidden, then PanelClosing(serial, false).</summary>
        public static void ClosePanel(Type panelType)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;
            foreach (var entry in s_instances.Where(e => e.Key.Item1 == panelType && (e.Key.Item2 == doc.RuntimeSerialNumber || e.Key.Item2 == 0)).ToList())
            {
                s_instances.Remove(entry.Key);
                if (entry.Value.Visible)
                    (entry.Value.Panel as IPanel)?.PanelHidden(doc.RuntimeSerialNumber, ShowPanelReason.Hide);
                (entry.Value.Panel as IPanel)?.PanelClosing(doc.RuntimeSerialNumber, false);
            }
        }

        public static bool IsPanelVisible(Type panelType) =>
            RhinoDoc.ActiveDoc is { } doc && s_instances.Any(e => e.Key.Item1 == panelType && (e.Key.Item2 == doc.RuntimeSerialNumber || e.Key.Item2 == 0) && e.Value.Visible);

        public static T GetPanel<T>(uint documentSerialNumber) where T : class =>
            s_instances.TryGetValue((typeof(T), documentSerialNumber), out var instance) || s_instances.TryGetValue((typeof(T), 0u), out instance) ? instance.Panel as T : null;

        /// <summary>The document closes: its panels get PanelClosing(serial, true) and are dropped.</summary>
        internal static void DocumentClosing(uint documentSerialNumber)
        {
            foreach (var entry in s_instances.Where(e => e.Key.Item2 == documentSerialNumber).ToList())
            {
                s_instances.Remove(entry.Key);
                HostStandIn.Guard(() => (entry.Value.Panel as IPanel)?.PanelClosing(documentSerialNumber, true));
            }
        }

        internal static void Reset()
        {
            s_registered.Clear();
            s_instances.Clear();
        }
    }

    public static class Dialogs
    {
        public static bool ShowColorDialog(ref Color color)
        {
            var answer = HostStandIn.TakeAnswer(ref HostStandIn.ColorAnswer, nameof(ShowColorDialog));
            color = answer ?? color;
            return answer.HasValue;
        }

        public static bool ShowSelectLinetypeDialog(ref int linetypeIndex, bool displayByLayer)
        {
            var answer = HostStandIn.TakeAnswer(ref HostStandIn.LinetypeAnswer, nameof(ShowSelectLinetypeDialog));
            linetypeIndex = answer ?? linetypeIndex;
            return answer.HasValue;
        }

        public static bool ShowSelectLayerDialog(ref int layerIndex, string dialogTitle, bool showNewLayerButton, bool showSetCurrentButton, ref bool initialSetCurrentState)
        {
            var answer = HostStandIn.TakeAnswer(ref HostStandIn.LayerAnswer, nameof(ShowSelectLayerDialog));
            layerIndex = answer ?? layerIndex;
            return answer.HasValue;
        }

        /// <summary>The layers get the material the user picks (HostStandIn.NextLayerMaterialDialogAnswer), added to the document's materials.</summary>
        public static bool ShowLayerMaterialDialog(RhinoDoc doc, IEnumerable<int> layerIndices)
        {
            HostStandIn.DialogsShown.Add(nameof(ShowLayerMaterialDialog));
            var material = HostStandIn.NextLayerMaterialDialogAnswer;
            HostStandIn.NextLayerMaterialDialogAnswer = null;
            if (material == null || doc == null)
                return false;
            doc.Layers.SetRenderMaterial(layerIndices, material);
            return true;
        }

        /// <summary>The chosen print width, or RhinoMath.UnsetValue when cancelled.</summary>
        public static double ShowPrintWidths(string title, string message, double selectedWidth) =>
            HostStandIn.TakeAnswer(ref HostStandIn.PrintWidthAnswer, nameof(ShowPrintWidths)) ?? RhinoMath.UnsetValue;
    }
}

namespace Rhino.ApplicationSettings
{
    public enum PaintColor { TextEnabled, TextDisabled }

    public static class AppearanceSettings
    {
        /// <summary>
        /// The colours here are fixed; Rhino returns the colours set in the user's appearance
        /// settings.
        /// </summary>
        static readonly Dictionary<PaintColor, Color> s_paintColors = new()
        {
            [PaintColor.TextEnabled] = Color.FromArgb(0, 0, 0),
            [PaintColor.TextDisabled] = Color.FromArgb(141, 141, 141),
        };

        public static Color GetPaintColor(PaintColor whichColor) => GetPaintColor(whichColor, false);
        public static Color GetPaintColor(PaintColor whichColor, bool compute) => s_paintColors.TryGetValue(whichColor, out var color) ? color : Color.Empty;

        /// <summary>Changes a paint colour and raises RhinoApp.AppSettingsChanged.</summary>
        public static void SetPaintColor(PaintColor whichColor, Color c)
        {
            s_paintColors[whichColor] = c;
            RhinoApp.RaiseAppSettingsChanged();
        }
    }
}
