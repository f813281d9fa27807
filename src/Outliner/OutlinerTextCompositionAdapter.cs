/*
 * Reports whether a text box is in the middle of an input-method composition. The platform is
 * chosen from the Eto handler's assembly name. On macOS it reads the field editor's marked-text
 * flag through reflection, and under WPF it finds the window handle and asks IMM32 for a pending
 * composition string. Any other platform, a missing handler or any failure yields false.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Eto;
using Eto.Forms;

namespace ObjectManager.Outliner
{
    internal static class OutlinerTextCompositionAdapter
    {
        /// <summary>
        /// Index for ImmGetCompositionString that asks for the composition string (imm.h).
        /// </summary>
        private const int GCS_COMPSTR = 0x0008;

        [DllImport("imm32.dll", EntryPoint = "ImmGetContext")]
        private static extern IntPtr ImmGetContext(IntPtr windowHandle);

        [DllImport("imm32.dll", EntryPoint = "ImmReleaseContext")]
        private static extern bool ImmReleaseContext(IntPtr windowHandle, IntPtr inputContext);

        [DllImport("imm32.dll", EntryPoint = "ImmGetCompositionStringW", CharSet = CharSet.Unicode)]
        private static extern int ImmGetCompositionString(
            IntPtr inputContext,
            int index,
            IntPtr buffer,
            int bufferLength);

        /// <summary>
        /// A null text box or handler returns false. Assembly names are compared ordinally, so only
        /// exact names select a platform path.
        /// </summary>
        public static bool IsComposing(TextBox textBox)
        {
            var handler = textBox?.Handler;
            if (handler == null)
                return false;
            var platformName = handler.GetType().Assembly.GetName().Name;
            if (string.Equals(platformName, "Eto.macOS", StringComparison.Ordinal))
                return IsMacComposing(handler);
            return string.Equals(platformName, "Eto.Wpf", StringComparison.Ordinal) && IsWindowsComposing(handler);
        }

        private static bool IsMacComposing(object handler)
        {
            try
            {
                // Each reflection step returns null when a property is missing, and a null
                // anywhere ends in false because it is not a bool.
                var control = GetPublicProperty(handler, "Control") ?? GetPublicProperty(handler, "NativeControl");
                var editor = GetPublicProperty(control, "CurrentEditor");
                var hasMarkedText = GetPublicProperty(editor, "HasMarkedText");
                return hasMarkedText is bool value && value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The input context is released in finally only when both it and the window handle were
        /// obtained, so it is returned even if the composition query throws.
        /// </summary>
        private static bool IsWindowsComposing(object handler)
        {
            IntPtr inputContext = IntPtr.Zero;
            IntPtr windowHandle = IntPtr.Zero;
            try
            {
                var control = GetPublicProperty(handler, "Control") ?? GetPublicProperty(handler, "NativeControl");
                windowHandle = GetWpfWindowHandle(control);
                if (windowHandle == IntPtr.Zero)
                    return false;
                inputContext = ImmGetContext(windowHandle);
                // With a null buffer and zero length, ImmGetCompositionStringW returns the
                // composition's size in bytes. A positive value means unconfirmed text exists,
                // while zero or a negative error code counts as not composing.
                return inputContext != IntPtr.Zero &&
                    ImmGetCompositionString(inputContext, GCS_COMPSTR, IntPtr.Zero, 0) > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (inputContext != IntPtr.Zero && windowHandle != IntPtr.Zero)
                    ImmReleaseContext(windowHandle, inputContext);
            }
        }

        /// <summary>
        /// Finds PresentationCore among the loaded assemblies and calls
        /// PresentationSource.FromVisual on the control, picking the overload whose parameter type
        /// accepts it. Handle is read by reflection from the returned source's runtime type, and
        /// the result is zero if any step finds nothing.
        /// </summary>
        private static IntPtr GetWpfWindowHandle(object control)
        {
            if (control == null)
                return IntPtr.Zero;
            var presentationCore = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly => string.Equals(
                    assembly.GetName().Name,
                    "PresentationCore",
                    StringComparison.Ordinal));
            var sourceType = presentationCore?.GetType("System.Windows.PresentationSource", throwOnError: false);
            var fromVisual = sourceType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == "FromVisual" &&
                    method.GetParameters().Length == 1 &&
                    method.GetParameters()[0].ParameterType.IsInstanceOfType(control));
            var source = fromVisual?.Invoke(null, new[] { control });
            var handle = GetPublicProperty(source, "Handle");
            return handle is IntPtr value ? value : IntPtr.Zero;
        }

        /// <summary>
        /// Returns null for a null target or a missing public instance property. An exception
        /// thrown by a getter propagates to the caller's catch.
        /// </summary>
        private static object GetPublicProperty(object target, string name)
        {
            var property = target?.GetType()
                .GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            return property?.GetValue(target);
        }
    }
}
