/*
 * Turns Prism dialogs into blocking calls that return true only when the dialog closes with
 * ButtonResult.OK. Every dialog is hosted in the shared DialogBaseWindow.
 */
using Prism.Services.Dialogs;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.Services
{
  internal class ClientDialogService
  {
    private readonly IDialogService _dialogService;

    public ClientDialogService(IDialogService service)
    {
      _dialogService = service;
    }

    /// <summary>
    /// A boxImage of 1 forces the cancel button on. Empty button captions are replaced with the
    /// localized LanConfirm and LanCancel texts. The values are passed under the keys the
    /// DialogMessage view reads.
    /// </summary>
    public bool Show(string message, string title = "", string confirmContent = "", string cancelContent = "", bool isShowCancel = false, int boxImage = 0)
    {
      bool res = false;
      if (boxImage == 1) { isShowCancel = true; }
      if (string.IsNullOrEmpty(confirmContent)) { confirmContent = LanguageHelper.FindLangValue("LanConfirm"); }
      if (string.IsNullOrEmpty(cancelContent)) { cancelContent = LanguageHelper.FindLangValue("LanCancel"); }
      IDialogParameters param = new DialogParameters()
      {
        { "title", title },
        { "message", message },
        { "confirmContent", confirmContent },
        { "cancelContent", cancelContent },
        { "isShowCancel", isShowCancel },
        { "boxImage", boxImage }
      };

      // Prism's ShowDialog is modal, so the callback sets res before this method returns. A result
      // other than OK, such as Cancel, leaves it false.
      _dialogService.ShowDialog(ControlNames.DialogMessage, param, delegate (IDialogResult result)
      {
        res = (result.Result == ButtonResult.OK);
      }, ControlNames.DialogBaseWindow);
      return res;
    }


    /// <summary>
    /// Opens the named view with no parameters and returns the same OK-based result as Show.
    /// </summary>
    public bool ShowViewDialog(string viewName)
    {
      bool res = false;
      _dialogService.ShowDialog(viewName, null, delegate (IDialogResult result)
      {
        res = (result.Result == ButtonResult.OK);
      }, ControlNames.DialogBaseWindow);
      return res;
    }
  }
}
