/*
 * Code-behind for the main window: it initializes its XAML and, when a ListBox selection changes,
 * scrolls the newly selected item into view so it stays visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace RALNOVIA.SelfUpdateTool.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;

            if (listBox != null)
            {
                int index = listBox.SelectedIndex;

                // SelectedIndex is -1 when the selection is cleared, and then nothing is scrolled.
                if (index >= 0)
                {
                    //为了动态滚动
                    object item = listBox.Items.GetItemAt(index);
                    listBox.ScrollIntoView(item);
                }
            }
        }
    }
}
