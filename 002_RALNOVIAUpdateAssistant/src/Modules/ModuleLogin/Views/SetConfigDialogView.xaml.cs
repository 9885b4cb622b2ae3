/*
 * Code-behind for the SetConfig dialog, which App pairs with SetConfigDialogViewModel; it only
 * loads its XAML.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleLogin.Views
{
    /// <summary>
    /// SetConfigDialogView.xaml 的交互逻辑
    /// </summary>
    public partial class SetConfigDialogView : UserControl
    {
        public SetConfigDialogView()
        {
            InitializeComponent();
        }
    }
}
