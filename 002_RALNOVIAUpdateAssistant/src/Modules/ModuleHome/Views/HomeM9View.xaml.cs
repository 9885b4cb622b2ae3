/*
 * Code-behind for the HomeM9View XAML, which App registers for navigation; it only loads its
 * markup.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.Views
{
    /// <summary>
    /// HomeM9View.xaml 的交互逻辑
    /// </summary>
    public partial class HomeM9View : UserControl
    {
        public HomeM9View()
        {
            InitializeComponent();
        }
    }
}
