/*
 * Code-behind for the ManualM830_03View XAML; the constructor only loads the markup, and no other
 * logic lives here.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M830
{
    /// <summary>
    /// ManualM830_03View.xaml 的交互逻辑
    /// </summary>
    public partial class ManualM830_03View : UserControl
    {
        public ManualM830_03View()
        {
            InitializeComponent();
        }
    }
}
