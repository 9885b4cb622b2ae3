/*
 * Code-behind for the ManualM8_06View XAML; the constructor only loads the markup, and no other
 * logic lives here.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M8
{
    /// <summary>
    /// ManualM8_06View.xaml 的交互逻辑
    /// </summary>
    public partial class ManualM8_06View : UserControl
    {
        public ManualM8_06View()
        {
            InitializeComponent();
        }
    }
}
