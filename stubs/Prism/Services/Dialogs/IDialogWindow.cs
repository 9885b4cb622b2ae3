// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;
using System.ComponentModel;
using System.Windows;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// A window hosting dialogs (RegisterDialogWindow). A Window subclass only has to add the Result property.
    /// </summary>
    public interface IDialogWindow
    {
        object Content { get; set; }

        object DataContext { get; set; }

        Window Owner { get; set; }

        /// <summary>The result the view model closed the dialog with (null when closed otherwise).</summary>
        IDialogResult Result { get; set; }

        bool? ShowDialog();

        void Close();

        event CancelEventHandler Closing;

        event EventHandler Closed;
    }
}
