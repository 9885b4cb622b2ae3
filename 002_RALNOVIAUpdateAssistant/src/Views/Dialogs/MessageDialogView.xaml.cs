/*
 * Code-behind for the message dialog, which App pairs with MessageDialogViewModel; it only loads
 * its XAML.
 */
using System.Windows.Controls;

namespace RALNOVIA.UpdateAssistant.Views.Dialogs
{
    /// <summary>
    /// MessageDialogView.xaml 的交互逻辑
    /// </summary>
    public partial class MessageDialogView : UserControl
    {
        public MessageDialogView()
        {
            InitializeComponent();
        }
    }
}
