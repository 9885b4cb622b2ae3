/*
 * Code-behind for the HomeM3View XAML, which App registers for navigation; it only loads its
 * markup.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.Views
{
    /// <summary>
    /// HomeM3View.xaml 的交互逻辑
    /// </summary>
    public partial class HomeM3View : UserControl
    {
        public HomeM3View()
        {
            InitializeComponent();
        }
    }
}
