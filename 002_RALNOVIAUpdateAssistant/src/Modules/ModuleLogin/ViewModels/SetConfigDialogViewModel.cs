/*
 * Lets the user change the firmware save folder. Opening the dialog preloads the current Global
 * path, and a folder browser can replace it. OK validates and creates the folder, saves it to the
 * registry, moves the old folder's contents into it, updates Global and closes.
 */
using System;
using System.Windows.Input;
using Prism.Commands;
using Prism.Services.Dialogs;
using System.Windows.Forms;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Helpers;
using System.IO;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleLogin.ViewModels;

internal class SetConfigDialogViewModel : RALNOVIAViewBase, IDialogAware
{
    #region IDialogAware

    public string Title => "";

    public event Action<IDialogResult>? RequestClose;

    #endregion

    private string? _fileName;
    public string FileName
    {
        set => SetProperty(ref _fileName, value);
        get => _fileName;
    }
    private ClientDialogService _clientDialogService;
    public SetConfigDialogViewModel(  ClientDialogService clientDialogService)
    {
        _clientDialogService = clientDialogService;
    }
    public ICommand SelectFolderCommand => new DelegateCommand<object>(OnSelectFolder);

    private void OnSelectFolder(object? obj)
    {
        FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
        folderBrowserDialog.ShowNewFolderButton = true;
        // Cancelling the browser leaves FileName unchanged.
        if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            FileName = folderBrowserDialog.SelectedPath;
        }
    }
    

    public ICommand OkCommand => new DelegateCommand<object>(OnOk);

    /// <summary>
    /// The registry write comes before the move, so if moving fails the error is shown but the new
    /// path stays saved and the dialog still closes.
    /// </summary>
    private void OnOk(object? obj)
    {
        if (string.IsNullOrEmpty(FileName))
        {
            _clientDialogService.Show(Styles.Langs.LanguageHelper.FindLangValue("LanTipsFolderIsNull")!, "提示", "确定", "", false, 0);
            return;
        }

        if (!Directory.Exists(FileName))
        {
            try
            {
                Directory.CreateDirectory(FileName);
            }
            catch (Exception exception)
            {
                _clientDialogService.Show(exception.Message, "错误", "确定", "", false, (int)ClientDialogEnum.Error);
                return;
            }
        }

        RegistryHelper.SetRalnoviaPath(FileName);
        //拷贝我老目录的数据
        try
        {
            // Throws if the old folder is missing; the catch shows the error and the method then
            // continues.
            var directories = Directory.GetDirectories(Global.BurnFileSavePath);
            //目录未变时不移动
            if (directories.Length > 0 && !string.Equals(Path.GetFullPath(FileName).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(Global.BurnFileSavePath).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                foreach (string dir in directories)
                {
                    // Each subfolder moves whole; this throws if a folder of the same name already
                    // exists in the target.
                    Directory.Move(dir, Path.Combine(FileName, Path.GetFileName(dir)!));
                }
                foreach (string file in Directory.GetFiles(Global.BurnFileSavePath))
                {
                    File.Move(file, Path.Combine(FileName, Path.GetFileName(file)));
                }
                // The old folder is deleted recursively only after all of its entries have been
                // moved.
                Directory.Delete(Global.BurnFileSavePath, true);
            }
        }
        catch (Exception exception)
        {
            //移动失败，提示用户
            _clientDialogService.Show(exception.Message, "错误", "确定", "", false, (int)ClientDialogEnum.Error);
        }
        Global.BurnFileSavePath = FileName;
        RequestClose?.Invoke(new Prism.Services.Dialogs.DialogResult(ButtonResult.OK));
    }
    #region IDialogAware

    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters? parameters)
    {
        // Preloads the current path so that pressing OK without browsing keeps it.
        FileName = Global.BurnFileSavePath;
    }
    #endregion
}
