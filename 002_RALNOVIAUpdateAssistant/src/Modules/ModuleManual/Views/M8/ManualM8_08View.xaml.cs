/*
 * Code-behind for the ManualM8_08View XAML; the constructor only loads the markup, and no other
 * logic lives here.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M8
{
    /// <summary>
    /// ManualM8_08View.xaml 的交互逻辑
    /// </summary>
    public partial class ManualM8_08View : UserControl
    {
        public ManualM8_08View()
        {
            InitializeComponent();
        }
    }
}
