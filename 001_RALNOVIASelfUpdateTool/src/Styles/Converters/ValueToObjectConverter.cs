/*
 * XAML value converter driven by a ConverterParameter of four colon-separated parts: the value to
 * match, the result when it matches, the result otherwise, and the target type (int, bool, text or
 * visibility).
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RALNOVIA.SelfUpdateTool.Styles.Converters
{
    public class ValueToObjectConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] paras = parameter.ToString().Split(':');
            var valStr = "";
            // The match is case-insensitive on the value's string form. For example, with
            // parameter "True:visible:collapsed:visibility" and value true, "true" equals "true",
            // so valStr is "visible" and the result is Visibility.Visible.
            if ($"{value}".ToLower() == (paras[0] ?? "").ToLower())
                valStr = paras[1];
            else
                valStr = paras[2];
            object val = null;
            // A type name not listed here leaves val null.
            switch (paras[3].ToLower())
            {
                case "int":
                    val = int.Parse(valStr);
                    break;
                case "bool":
                    val = bool.Parse(valStr);
                    break;
                case "text":
                    val = valStr;
                    break;
                case "visibility":
                    val = valStr.ToLower() == "visible" ? Visibility.Visible : Visibility.Collapsed;
                    break;
            }
            return val;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string[] paras = parameter.ToString().Split(':');
            // Works in reverse: when the value matches the second part it returns the first part,
            // otherwise the third, always as a string.
            if ($"{value}".ToLower() == (paras[1] ?? "").ToLower())
                return paras[0];
            else
                return paras[2];
        }

    }
}
