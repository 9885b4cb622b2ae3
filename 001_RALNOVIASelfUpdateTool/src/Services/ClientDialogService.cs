/*
 * Wraps Prism's IDialogService so callers get a boolean from a modal dialog. Show packs a
 * DialogParameters set for the registered message dialog, falling back to localized confirm and
 * cancel labels, and returns whether the dialog closed with ButtonResult.OK.
 */
using Prism.Services.Dialogs;
using System;
using RALNOVIA.SelfUpdateTool.Base;
using RALNOVIA.SelfUpdateTool.Styles.Langs;

namespace RALNOVIA.SelfUpdateTool.Services
{
    internal class ClientDialogService
    {
        readonly IDialogService _dialogService;
        public ClientDialogService(IDialogService service)
        {
            _dialogService = service;
        }
        public bool Show(string message,string title="", string confirmContent = "",
            string cancelContent = "", bool isShowCancel = false, int boxImage = 0)
        {
            var result = false;
            // The confirmation callers here (reboot, close) pass boxImage 1, which forces the
            // cancel button on whatever isShowCancel says.
            if (boxImage == 1)
            {
                isShowCancel = true;
            }
            // An empty label is replaced by the current language's text; a missing resource key
            // yields an empty string.
            if (string.IsNullOrEmpty(confirmContent)) confirmContent = "LanConfirm".FindLangValue();
            if (string.IsNullOrEmpty(cancelContent)) cancelContent = "LanCancel".FindLangValue();
            var param = new DialogParameters
            {
                { "title", title },
                { "message", message },
                { "confirmContent", confirmContent },
                { "cancelContent", cancelContent },
                { "isShowCancel", isShowCancel },
                { "boxImage", boxImage }
            };
            // ShowDialog is modal, so the callback sets result before Show returns; any close
            // other than OK leaves it false.
            _dialogService.ShowDialog(ControlNames.MessageDialog, param, (r) =>
            {
                result = r.Result == ButtonResult.OK;
            });
            return result;
        }

        /// <summary>
        /// Opens any registered dialog by name, with the same rule that only an OK result returns
        /// true.
        /// </summary>
        internal bool ShowView(string viewName, DialogParameters parameters = null, Action<object> value = null)
        {
            var result = false;
            _dialogService.ShowDialog(viewName, parameters, (r) =>
            {
                result = r.Result == ButtonResult.OK;
            });
            return result;
        }
    }
}
