/*
 * Attached property that fills a TextBlock with coloured runs built from a list of
 * ProductModelCellText. When the value changes on a TextBlock to a non-empty list of that exact
 * type, each entry becomes one Run with its text and, if a colour string is given, a solid
 * foreground brush. Other target types, other value types, null and empty lists return early and
 * leave the current inlines as they are.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RALNOVIA.UpdateAssistant.Styles.Attacheds
{
    public class TextBlockAttached
    {        
        /// <summary>
        /// The default value is an empty string, and AffectsMeasure makes the layout measure the
        /// TextBlock again after a change.
        /// </summary>
        public static readonly DependencyProperty FormattedTextProperty =
           DependencyProperty.RegisterAttached("FormattedText", typeof(object), typeof(TextBlockAttached), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, FormattedTextPropertyChanged));

        public static void SetFormattedText(DependencyObject textBlock, object value)
        {
            textBlock.SetValue(TextBlockAttached.FormattedTextProperty, value);
        }

        public static object GetFormattedText(DependencyObject textBlock)
        {
            return textBlock.GetValue(TextBlockAttached.FormattedTextProperty);
        }

        private static void FormattedTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBlock = d as TextBlock;
            if (textBlock == null)
            {
                return;
            }

            var cellTexts = e.NewValue as List<RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Entities.ProductModelCellText>;
            if (cellTexts == null || cellTexts.Count==0)
            {
                return;
            }

            // Clearing first stops runs from an earlier value piling up in front of the new ones.
            textBlock.Inlines.Clear();
            foreach (var cellText in cellTexts)
            {
                Run run = new Run();
                run.Text = cellText.Text;
                if (!string.IsNullOrEmpty(cellText.Foreground))
                {
                    // Takes any string ColorConverter can parse, such as "#FF0000" or "Red"; a
                    // string it cannot parse throws instead of falling back to the default colour.
                    run.Foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(cellText.Foreground)));
                }
                textBlock.Inlines.Add(run);
            }
        }
    }
}
