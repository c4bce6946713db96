using System.Diagnostics;

namespace RensaTo.Utils
{
    /// <summary>
    /// Conditional USB diagnostics logger that compiles to nothing unless DEBUG_USB is defined.
    ///
    /// Usage:
    /// - Define DEBUG_USB (e.g., VS: Project Properties → Build → Conditional compilation symbols)
    ///   to enable verbose USB diagnostics.
    /// - Without it, all calls are omitted by the compiler (Conditional attribute), so no performance or log impact.
    /// </summary>
    internal static class UsbDebug
    {
        /// <summary>
        /// The Conditional attribute removes the call and the evaluation of its argument at call
        /// sites built without DEBUG_USB.
        /// </summary>
        [Conditional("DEBUG_USB")]
        public static void LogInfo(string message)
        {
            // Exceptions from the logger are swallowed so diagnostics never interrupt the USB code
            // path.
            try { Logger.LogMedium(message); } catch { }
        }

        [Conditional("DEBUG_USB")]
        public static void LogWarning(string message)
        {
            try { Logger.LogHigh(message); } catch { }
        }

        [Conditional("DEBUG_USB")]
        public static void LogError(string message)
        {
            try { Logger.LogError(message); } catch { }
        }
    }
}
