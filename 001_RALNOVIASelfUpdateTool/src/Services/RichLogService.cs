/*
 * Appends timestamped, colour-coded lines to a RichTextBox: Info in black, Error in red, Suc in
 * green. Calls made before SetTextControl has supplied a box are silently dropped. Each line is
 * queued to the box's dispatcher, so the caller returns without waiting for the UI.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RALNOVIA.SelfUpdateTool.Services
{
    /// <summary>
    /// 把日志逐行写到界面的RichTextBox，可在任意线程调用
    /// </summary>
    internal class RichLogService
    {
        RichTextBox _textBox;

        public void SetTextControl(RichTextBox textBox)
        {
            _textBox = textBox;
        }

        public void Info(string message)
        {
            AppendLine(message, Brushes.Black);
        }

        public void Error(string message)
        {
            AppendLine(message, Brushes.Red);
        }

        public void Suc(string message)
        {
            AppendLine(message, Brushes.Green);
        }

        private void AppendLine(string message, Brush brush)
        {
            // Copied to a local so that the null check and the queued action use the same box,
            // even if SetTextControl swaps the field meanwhile.
            var textBox = _textBox;
            if (textBox == null) return;
            string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
            // 控件只能在其所属线程上修改
            textBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                var paragraph = new Paragraph(new Run(line))
                {
                    Foreground = brush,
                    Margin = new Thickness(0)
                };
                textBox.Document.Blocks.Add(paragraph);
                textBox.ScrollToEnd();
            }));
        }
    }
}
