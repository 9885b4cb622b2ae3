/*
 * Code-behind for the ManualM8_11View XAML; the constructor only loads the markup, and no other
 * logic lives here.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M8
{
    /// <summary>
    /// ManualM8_11View.xaml 的交互逻辑
    /// </summary>
    public partial class ManualM8_11View : UserControl
    {
        public ManualM8_11View()
        {
            InitializeComponent();
        }
    }
}
