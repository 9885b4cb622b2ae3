// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System.Windows;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// The plain window used for dialogs when no dialog window is registered for the name asked for.
    /// </summary>
    public class DialogWindow : Window, IDialogWindow
    {
        public DialogWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        public IDialogResult Result { get; set; }
    }
}
