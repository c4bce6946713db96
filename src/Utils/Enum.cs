using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace RensaTo.Utils
{
    /// <summary>
    /// Maps enum values to and from the text of their [Description] attributes. A value without
    /// the attribute is described by its name.
    /// </summary>
    public static class Enum<T> where T : struct, Enum
    {
        public static string GetEnumDescription(T value)
        {
            FieldInfo field = typeof(T).GetField(value.ToString());
            if (field == null)
                return value.ToString();
            var attribute = field.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>
        /// The descriptions of every value, in declaration order.
        /// </summary>
        public static string[] GetEnumDescriptions()
        {
            return Enum.GetValues(typeof(T)).Cast<T>().Select(GetEnumDescription).ToArray();
        }

        /// <summary>
        /// Throws ArgumentException when no value carries the description.
        /// </summary>
        public static T GetValueFromDescription(string description)
        {
            foreach (T value in Enum.GetValues(typeof(T)))
            {
                if (string.Equals(GetEnumDescription(value), description, StringComparison.Ordinal))
                    return value;
            }
            throw new ArgumentException($"No {typeof(T).Name} value is described as '{description}'.", nameof(description));
        }
    }
}
