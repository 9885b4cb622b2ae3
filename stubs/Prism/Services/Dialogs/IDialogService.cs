// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;

namespace Prism.Services.Dialogs
{
    public interface IDialogService
    {
        /// <summary>
        /// Shows the dialog registered under name modally in the default dialog window; the callback runs after it closed,
        /// before ShowDialog returns.
        /// </summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);

        /// <summary>As ShowDialog(name, parameters, callback), in the window registered under windowName.</summary>
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback, string windowName);
    }
}
