using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace RensaTo.Utils
{
    /// <summary>
    /// Application log. Every line goes to the trace listeners and, through LogUpdated, to the
    /// main window's diagnostics panel. LogLowest and LogMedium lines reach LogUpdated only while
    /// VerboseEnabled is set.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// When true, the low and medium levels are shown as well.
        /// </summary>
        public static bool VerboseEnabled { get; set; } = false;

        /// <summary>
        /// When true, each line carries the member, file and line it was logged from.
        /// </summary>
        public static bool AnnotateEnabled { get; set; } = false;

        /// <summary>
        /// Raised on the logging thread with each formatted line that is shown.
        /// </summary>
        public static event EventHandler<LogLineEventArgs> LogUpdated;

        public static void LogLowest(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("LOWEST", message, memberName, filePath, lineNumber, VerboseEnabled);
        }

        public static void LogMedium(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("MEDIUM", message, memberName, filePath, lineNumber, VerboseEnabled);
        }

        public static void LogHigh(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("HIGH", message, memberName, filePath, lineNumber, true);
        }

        public static void LogInfo(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("INFO", message, memberName, filePath, lineNumber, true);
        }

        public static void LogError(string message, [CallerMemberName] string memberName = "", [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0)
        {
            Write("ERROR", message, memberName, filePath, lineNumber, true);
        }

        private static void Write(string level, string message, string memberName, string filePath, int lineNumber, bool show)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
            if (AnnotateEnabled)
                line += $" ({memberName} {Path.GetFileName(filePath ?? string.Empty)}:{lineNumber})";

            Trace.WriteLine(line);
            if (show)
                LogUpdated?.Invoke(null, new LogLineEventArgs(line, false));
        }
    }
}
