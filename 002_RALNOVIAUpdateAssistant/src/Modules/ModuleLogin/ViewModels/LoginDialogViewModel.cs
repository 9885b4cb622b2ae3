/*
 * Runs the login dialog. On load, a background task checks an object-storage bucket for a newer
 * client version. If one is found and the user confirms, it downloads an update tool, starts it
 * through a batch file and shuts the app down. Whether or not that check fails, the task then
 * resolves the firmware save folder from the registry and stores it in Global. Login uses the
 * credentials stored in Settings. On success it stores the user name and token in Global and
 * closes the dialog with OK. The area and language indexes are written through to Global whenever
 * they change.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using Prism.Services.Dialogs;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Properties;
using RALNOVIA.UpdateAssistant.Services;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Ioc;
using Microsoft.Win32;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleLogin.ViewModels;

internal class LoginDialogViewModel : RALNOVIAViewBase, IDialogAware
{
    #region IDialogAware

    public string Title => "";

    public event Action<IDialogResult>? RequestClose;

    #endregion

    private readonly ClientDialogService _dialogService;
    private readonly ApiService _apiService;
    private readonly OssService _ossService;
    private int _ossAreaIndex;

    #region 属性

    public int OssAreaIndex
    {
        set
        {
            // SetProperty returns true only when the value differs, so Global is written only on a
            // real change.
            if (SetProperty(ref _ossAreaIndex, value))
            {
                Global.OssAreaIndex = value;
            }
        }
        get => _ossAreaIndex;
    }
    /// <summary>
    /// Starts at -1, so the constructor's copy of any non-negative Global.LanguageIndex counts as a
    /// change and raises notification.
    /// </summary>
    private int _languageIndex = -1;
    public int LanguageIndex
    {
        set
        {
            if (SetProperty(ref _languageIndex, value))
            {
                Global.LanguageIndex = value;
            }
        }
        get => _languageIndex;
    }

    private bool _isLoad;

    public bool IsLoad
    {
        set => SetProperty(ref _isLoad, value);
        get => _isLoad;
    }
    #endregion
    public LoginDialogViewModel(ClientDialogService dialogService, ApiService apiService, OssService ossService)
    {
        _dialogService = dialogService;
        _apiService = apiService;
        _ossService = ossService;
        // Loads the current global selections into the bound properties; the setters then write
        // the same values back to Global.
        LanguageIndex = Global.LanguageIndex;
        OssAreaIndex = Global.OssAreaIndex;
    }
    #region Command

    /// <summary>
    /// Each read of this property builds a new DelegateCommand instance.
    /// </summary>
    public ICommand LoadedCommand => new DelegateCommand<object>(OnLoaded);

    private void OnLoaded(object? obj)
    {
        LogHelper.Instance.LogInfo($"[进入登录界面]");

        // The work runs on a thread-pool thread, which is why the confirmation dialog and Shutdown
        // below are marshalled through the Dispatcher.
        Task.Run(async () =>
        {
            IsLoad = true;
            //检查更新，是否需要更新固件
            try
            {
              // The inner try keeps an update-check failure from skipping the save-path setup that
              // follows; the outer catch covers only that setup.
              try
              {
                _ossService.Init();
                //请求更新固件
                Global.LocalAddress = await _apiService.GetLocalAddress();
                string ossFile = "client/APP/client.json";
                string localPath = Path.Combine(Global.DataFilePath, "client.json");
                // A null summary means no manifest was found, and the whole update check is
                // skipped.
                var ossObjectSummary = await _ossService.FindObjectAsync("update-files-bucket", ossFile);
                if (ossObjectSummary != null)
                {
                    //如果文件存在，则删除
                    if (File.Exists(localPath))
                    {
                        // With the old copy removed, a failed download leaves no file, and
                        // ReadAllText then throws into the inner catch.
                        File.Delete(localPath);
                    }
                    bool issuccess = await _ossService.DownloadFileAsync(ossObjectSummary.Key, localPath, "update-files-bucket");
                    string contentstr = File.ReadAllText(localPath);
                    JObject jObject = JObject.Parse(contentstr);
                    string? serverVersionstr = $"{jObject["version"]}";
                    string[] versionParts = serverVersionstr.Split('.');
                    // Minor and build are padded to two digits and joined, e.g. "1.2.3" becomes
                    // "10203" and "1.10.3" becomes "11003". Fewer than three parts or a
                    // non-numeric part throws into the inner catch.
                    serverVersionstr = $"{versionParts[0]}{int.Parse(versionParts[1]).ToString("00")}{int.Parse(versionParts[2]).ToString("00")}";
                    int serverVersion = int.Parse(serverVersionstr);
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    var versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
                    // The running assembly's file version is built the same way, e.g. 1.2.5 gives
                    // 10205, so both numbers compare on one scale.
                    string localVersionstr = $"{versionInfo.FileMajorPart}{(versionInfo.FileMinorPart).ToString("00")}{(versionInfo.FileBuildPart).ToString("00")}";
                    int localVersion = int.Parse(localVersionstr);
                    // Only a strictly higher server number triggers the update; equal versions do
                    // nothing.
                    if (serverVersion > localVersion)
                    {
                        ossFile = $"client/APP/{Global.UpdateToolExeName}";
                        localPath = Path.Combine(Global.AppPath, Global.UpdateToolExeName);
                        var updateToolSummary = await _ossService.FindObjectAsync("update-files-bucket", ossFile);
                        //如果文件存在，则删除
                        if (File.Exists(localPath))
                        {
                            File.Delete(localPath);
                        }
                        //下载成功且MD5与ETag一致才运行更新工具
                        issuccess = updateToolSummary != null && await _ossService.DownloadFileAsync(updateToolSummary.Key, localPath, "update-files-bucket")
                            && HashHelper.GetFileMD5(localPath) == updateToolSummary.ETag;
                        if (issuccess) Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The bool returned by Show replaces issuccess and decides whether the
                            // update proceeds.
                            issuccess = _dialogService.Show($"内容：{jObject["updateLogs"]}", "更新", "更新", "", false);
                            if (issuccess)
                            {
                                //create bat file
                                string batfile = Path.Combine(Global.AppPath, "RunSelfUpdateTool.bat");
                                if (File.Exists(batfile))
                                {
                                    File.Delete(batfile);
                                }
                                using (StreamWriter writer = new StreamWriter(batfile))
                                {
                                    localPath = Path.Combine(Global.AppPath, Global.UpdateToolExeName);
                                    // The empty "" is start's window-title argument, so the quoted
                                    // tool path (which may contain spaces) is run with the
                                    // argument U.
                                    writer.WriteLine("start \"\" \"" + localPath + "\" U");
                                }
                                // The batch runs in a hidden window, and the app exits immediately
                                // after starting it.
                                Process.Start(new ProcessStartInfo(batfile) { WindowStyle = ProcessWindowStyle.Hidden });
                                Application.Current.Shutdown();
                            }
                        });
                    }
                }
              }
              catch (System.Exception exception)
              {
                LogHelper.Instance.LogInfo($"[检查更新异常]{exception.Message}");
              }
                //设置固件文件保存目录
                string savepath = RegistryHelper.GetRalnoviaPath();
                if (string.IsNullOrEmpty(savepath))
                {
                    //获取原来的目录
                    savepath = RegistryHelper.GetMxPath();
                    if (string.IsNullOrEmpty(savepath))
                    {
                        savepath = MoveM8FilesToRalnovia();
                    }
                    RegistryHelper.SetRalnoviaPath(savepath);
                }
                Global.BurnFileSavePath = savepath;
            }
            catch (System.Exception exception)
            {
                LogHelper.Instance.LogInfo($"[设置固件路径异常]{exception.Message}");
            }
            // Both steps catch their own exceptions, so the loading flag is always cleared here.
            IsLoad = false;
        });
    }

    #region 修改固件路径

    /// <summary>
    /// M8文件移动到新目录
    /// </summary>
    private string MoveM8FilesToRalnovia()
    {
        // Creates <MaxPath>\RALNOVIA\M8 and moves the top-level files from the registered M8
        // folder into it. Subfolders are not moved. It returns the RALNOVIA folder, not the M8
        // subfolder.
        string ralnoviaPath = Path.Combine(RegistryHelper.GetMaxPath(), "RALNOVIA");
        string burnPath = Path.Combine(ralnoviaPath, "M8");
        if (!Directory.Exists(burnPath))
        {
            Directory.CreateDirectory(burnPath);
        }
        //固件文件
        string m8Path = RegistryHelper.GetM8Path();
        LogHelper.Instance.LogInfo($"[M8固件路径]{m8Path}");
        if (!string.IsNullOrEmpty(m8Path) && Directory.Exists(m8Path))
        {
            var filenames = Directory.GetFiles(m8Path);
            LogHelper.Instance.LogInfo($"[M8文件数量]{filenames.Length}");
            foreach (var filename in filenames)
            {
                string name = Path.GetFileName(filename);
                string newfile = Path.Combine(burnPath, name);
                // Files whose names already exist in the target are left in the source folder,
                // which avoids File.Move throwing on an existing file.
                if (!File.Exists(newfile))
                {
                    File.Move(filename, newfile);
                }
            }

            LogHelper.Instance.LogInfo($"[M8文件移动成功]");
        }

        return ralnoviaPath;
    }
    #endregion
    /// <summary>
    /// Login
    /// </summary>
    public ICommand LoginCommand => new DelegateCommand<object>(OnLogin);

    /// <summary>
    /// The method is async void, so every exception must be caught here; the credentials come from
    /// Settings.Default, not from the view.
    /// </summary>
    private async void OnLogin(object? obj)
    {
        try
        {
            //登录
            ApiResult<LoginApiResult?> result = await _apiService.Login(Settings.Default.ApiUserName, Settings.Default.ApiPassWord);
            if (result.Success)
            {
                _ossService.Init();
                Global.UserName = Settings.Default.ApiUserName;
                // The token goes into Global before RequestClose, so code that runs after the
                // dialog closes can read it.
                Global.Token = result.Data.token;
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
            }
            else
            {
                _dialogService.Show("登录失败：" + result.Message);
            }
        }
        catch (Exception ce)
        {
            _dialogService.Show(ce.Message, "提示", "确定", "", false, (int)ClientDialogEnum.Error);
        }
    }

    #region 设置本地固件存储路径
    public System.Windows.Input.ICommand SetCommand => new DelegateCommand<object>(OnSet);

    void OnSet(object? obj)
    {
        _dialogService.ShowViewDialog(ControlNames.DialogSetConfig);
        // Logs Global.BurnFileSavePath as it stands once ShowViewDialog returns;
        // SetConfigDialogViewModel updates that value on OK.
        LogHelper.Instance.LogInfo($"[修改固件路径]{Global.BurnFileSavePath}");
    }


    #endregion

    #endregion

    #region IDialogAware

    public bool CanCloseDialog()
    {
        // The dialog can always be closed.
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters? parameters)
    {
    }
    #endregion
}
