/*
 * Code-behind for the manual view: the constructor only builds the layout declared in the XAML
 * file.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleManual.Views
{
    /// <summary>
    /// ManualView.xaml 的交互逻辑
    /// </summary>
    public partial class ManualView : UserControl
    {
        public ManualView()
        {
            InitializeComponent();
        }
    }
}
