using System;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;

namespace RensaTo.Utils
{
    /// <summary>
    /// Helpers shared by the windows and the log parser for turning device values into text and
    /// checking what the user typed.
    /// </summary>
    public static class GuiUtils
    {
        /// <summary>
        /// The text of a fixed-length device name: everything before the first NUL, trimmed.
        /// </summary>
        public static string GetSanitizedCharArrayValue(char[] value)
        {
            if (value == null)
                return string.Empty;
            int end = Array.IndexOf(value, '\0');
            return new string(value, 0, end < 0 ? value.Length : end).Trim();
        }

        /// <summary>
        /// The version of the running application, as major.minor.build.revision.
        /// </summary>
        public static string GetApplicationVersion()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }

        /// <summary>
        /// The single descriptions in a compound one such as "Disarmed or Safety".
        /// </summary>
        public static string[] GetAllValuesFromCompoundDescription(string description)
        {
            return description.Split(new[] { " or " }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Marks the box valid (Tag true) when its text is a number from min to max, else invalid
        /// (Tag false), and returns which.
        /// </summary>
        public static bool ValidateInput(float min, float max, ref TextBox textBox)
        {
            bool valid = float.TryParse(textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out float value) && value >= min && value <= max;
            textBox.Tag = valid;
            return valid;
        }
    }
}
