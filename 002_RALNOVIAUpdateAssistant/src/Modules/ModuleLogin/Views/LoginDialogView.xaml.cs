/*
 * Code-behind for the login dialog, which App pairs with LoginDialogViewModel; it only loads its
 * XAML.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleLogin.Views
{
    /// <summary>
    /// LoginDialogView.xaml 的交互逻辑
    /// </summary>
    public partial class LoginDialogView : UserControl
    {
        public LoginDialogView()
        {
            InitializeComponent();
        }
    }
}
