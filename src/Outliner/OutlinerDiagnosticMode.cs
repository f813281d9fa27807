/*
 * Holds a process-wide diagnostic on/off flag stored as an int. Reads and writes go through
 * Volatile, and Toggle flips it atomically with a compare-exchange loop.
 */
using System.Threading;

namespace ObjectManager.Outliner
{
    internal static class OutlinerDiagnosticMode
    {
        private static int _enabled;

        public static bool IsEnabled => Volatile.Read(ref _enabled) != 0;

        public static void SetEnabled(bool enabled)
        {
            Volatile.Write(ref _enabled, enabled ? 1 : 0);
        }

        /// <summary>
        /// The loop retries if another thread changed the flag between the read and the swap. It
        /// returns the new state.
        /// </summary>
        public static bool Toggle()
        {
            int previous;
            int next;
            do
            {
                previous = Volatile.Read(ref _enabled);
                next = previous == 0 ? 1 : 0;
            } while (Interlocked.CompareExchange(ref _enabled, next, previous) != previous);
            return next != 0;
        }
    }
}
