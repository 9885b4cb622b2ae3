/*
 * Code-behind for the HomeM8View XAML, which App registers for navigation; it only loads its
 * markup.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.Views
{
    /// <summary>
    /// HomeM8View.xaml 的交互逻辑
    /// </summary>
    public partial class HomeM8View : UserControl
    {
        public HomeM8View()
        {
            InitializeComponent();
        }
    }
}
