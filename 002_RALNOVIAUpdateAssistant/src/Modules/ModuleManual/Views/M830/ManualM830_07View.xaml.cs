/*
 * Code-behind for the ManualM830_07View XAML; the constructor only loads the markup, and no other
 * logic lives here.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M830
{
    /// <summary>
    /// ManualM830_07View.xaml 的交互逻辑
    /// </summary>
    public partial class ManualM830_07View : UserControl
    {
        public ManualM830_07View()
        {
            InitializeComponent();
        }
    }
}
