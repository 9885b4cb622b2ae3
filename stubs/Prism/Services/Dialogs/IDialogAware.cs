// Part of a stand-in for the Prism library (not the real Prism), written from its callers in this repository.
using System;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// Implemented by the view models of dialogs shown with IDialogService.
    /// </summary>
    public interface IDialogAware
    {
        /// <summary>The dialog window's title (bound, so later changes show).</summary>
        string Title { get; }

        /// <summary>Raised by the view model to close the dialog with a result.</summary>
        event Action<IDialogResult> RequestClose;

        /// <summary>Asked when the window is about to close; false keeps it open.</summary>
        bool CanCloseDialog();

        /// <summary>Called after the window has closed, before the caller's callback.</summary>
        void OnDialogClosed();

        /// <summary>Called before the window is shown, with the caller's parameters (never null).</summary>
        void OnDialogOpened(IDialogParameters parameters);
    }
}
