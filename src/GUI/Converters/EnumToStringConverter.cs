/*
 * Turns an enum value into display text for WPF bindings. It returns the member's Description
 * attribute text when the member has one, and the member name otherwise; converting back yields
 * null.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Windows;
using System.Globalization;
using System.ComponentModel;

namespace RensaTo.GUI.Converters
{
    public class EnumToStringConverter : IValueConverter
    {
        public Enum EnumValue { get; set; }

        /// <summary>
        /// Convert string from enum if exists 'Description' attribute
        /// </summary>
        /// <param name="value">Data from bind property (Source = StaticResource...)</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Looks up the enum member's field by the name ToString gives, then reads Description
            // attributes declared directly on that field; for example, a member tagged
            // [Description("Low battery")] displays as "Low battery".
            DescriptionAttribute[] descriptionArray = (System.ComponentModel.DescriptionAttribute[])value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (descriptionArray.Length == 0)
            {
                return value.ToString();
            }

            return descriptionArray[0].Description;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
