/*
 * Code-behind for the about view, which App registers for navigation; it only loads its XAML.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Views
{
    /// <summary>
    /// AboutView.xaml 的交互逻辑
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
