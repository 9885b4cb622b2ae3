/*
 * Two-way converter driven by a colon-separated parameter of four fields:
 * "match:ifEqual:otherwise:type". The bound value is compared to the first field, ignoring case,
 * and the chosen field is parsed into the type named by the fourth field.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RALNOVIA.UpdateAssistant.Styles.Converters
{
    public class ValueToObjectConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Example: with parameter "1:Visible:Collapsed:visibility", a value of 1 picks
            // "Visible" and returns Visibility.Visible, while any other value returns Collapsed. A
            // type other than int, bool or visibility returns null.
            string[] fields = parameter.ToString().Split(':');
            string backStr = "";
            if (string.Format("{0}", value).ToLower() == fields[0].ToLower())
            {
                backStr = fields[1];
            }
            else
            {
                backStr = fields[2];
            }
            object result = null;
            switch (fields[3].ToLower())
            {
                case "int":
                    result = int.Parse(backStr);
                    break;
                case "bool":
                    result = bool.Parse(backStr);
                    break;
                case "visibility":
                    result = backStr.ToLower() == "visible" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reverses only the string fields: a value equal to the second field gives the first
        /// field, and anything else gives the third field. The result is returned as a string, not
        /// parsed.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] fields = parameter.ToString().Split(':');
            if (string.Format("{0}", value).ToLower() == fields[1].ToLower())
            {
                return fields[0];
            }
            return fields[2];
        }
    }
}
