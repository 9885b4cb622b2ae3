/*
 * Window that hosts Prism dialogs; implementing IDialogWindow lets Prism place dialog content in
 * it and keep the closing result in Result.
 */
using System.Windows;
using Prism.Services.Dialogs;

namespace RALNOVIA.UpdateAssistant.Views
{
    /// <summary>
    /// DialogBaseWindow.xaml 的交互逻辑
    /// </summary>
    public partial class DialogBaseWindow : Window, IDialogWindow
    {
        public DialogBaseWindow()
        {
            InitializeComponent();
        }

        public IDialogResult Result { get; set; }
    }
}
