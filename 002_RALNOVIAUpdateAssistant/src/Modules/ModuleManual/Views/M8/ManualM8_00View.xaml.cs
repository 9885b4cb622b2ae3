/*
 * Code-behind for a manual page view: the constructor only loads the layout defined in the
 * matching XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views.M8
{
    /// <summary>
    /// ManualM8_00View.xaml 的交互逻辑
    /// </summary>
    public partial class ManualM8_00View : UserControl
    {
        public ManualM8_00View()
        {
            InitializeComponent();
        }
    }
}
