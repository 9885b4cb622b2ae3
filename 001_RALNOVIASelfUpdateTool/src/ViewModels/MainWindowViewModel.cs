/*
 * Drives the main window's install work. OnLoaded is bound to the log RichTextBox and picks a mode
 * from the first startup argument: "D" installs device drivers through RuntimeHelper and offers a
 * reboot, "U" downloads the package named in client.json as an update, and no arguments run a full
 * install from a fixed package path. Both install modes run on a worker task. They download
 * through OssService with progress written to RichLogService, extract the zip into Global.AppPath,
 * and add a desktop shortcut if none exists. They then write and start a batch file that launches
 * the update assistant, and shut this application down.
 */
using Aliyun.OSS;
using Newtonsoft.Json.Linq;
using Prism.Commands;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RALNOVIA.SelfUpdateTool.Base;
using RALNOVIA.SelfUpdateTool.Helpers;
using RALNOVIA.SelfUpdateTool.Services;
using RALNOVIA.SelfUpdateTool.Styles.Langs;

namespace RALNOVIA.SelfUpdateTool.ViewModels
{
    internal class MainWindowViewModel : RALNOVIA.SelfUpdateTool.Base.ViewBase
    {
        /// <summary>
        /// Set to true after a successful driver install.
        /// </summary>
        bool _isNeetReboot;
        public bool IsNeetReboot
        {
            get { return _isNeetReboot; }
            set { SetProperty(ref _isNeetReboot, value); }
        }
        #region 构造
        readonly ClientDialogService _dialogService;
        readonly RichLogService _logService;
        readonly OssService _ossService;
        public MainWindowViewModel(ClientDialogService dialogService,
        RichLogService logService, OssService ossService)
        {
            _dialogService = dialogService;
            _logService = logService;
            _ossService = ossService;
        }
        #endregion

        #region 数据加载
        public ICommand LoadedCommand
        {
            get
            {
                return new DelegateCommand<object>(OnLoaded);
            }
        }

        private void OnLoaded(object obj)
        {
            // The command parameter is expected to be the log RichTextBox; binding it before any
            // install starts lets the log service write there.
            if (obj is RichTextBox textBox)
            {
                _logService.SetTextControl(textBox);
            }
            // A first argument other than D or U (case-insensitive) starts nothing; only a missing
            // or empty argument list runs the full install.
            if (Global.StartupArgs != null && Global.StartupArgs.Length > 0)
            {
                string command = Global.StartupArgs[0] ?? "";
                if (command.ToUpper() == "D")
                {
                    OnInstallDriver();
                    return;
                }
                else if (command.ToUpper() == "U")
                {
                    OnInstallAPP(isFullInstall: false);
                    return;
                }
            }
            else
            {
                OnInstallAPP(isFullInstall: true);
            }
        }
        #endregion


        private void OnInstallAPP(bool isFullInstall)
        {
            // The whole install runs off the UI thread, and UI-bound steps go back through the
            // Dispatcher. An exception that escapes the lambda is logged by the OnlyOnFaulted
            // continuation.
            Task.Run(async () =>
            {
                string zipPath = string.Empty;
                bool isFileDowload = false;
                if (isFullInstall)
                {
                    string filepath = "client/APP/AllClient.zip";
                    zipPath = Path.Combine(Global.DataFilePath, "AllClient.zip");
                    // A null summary means the package was not found; isFileDowload then stays
                    // false, so nothing is deleted or extracted.
                    OssObjectSummary appZip = (await _ossService.FindObjectAsync("mx-cn-sz", filepath));
                    if (appZip != null)
                    {
                        // Any earlier package is deleted first so the download writes a fresh
                        // file.
                        if (File.Exists(zipPath)) File.Delete(zipPath);
                        int loggedPercent = 0;
                        isFileDowload = await _ossService.DownloadFileAsync(appZip.Key, zipPath, "mx-cn-sz", (progress) =>
                        {
                            // A progress line is logged only when the truncated percentage differs
                            // from loggedPercent.
                            if (loggedPercent != (int)(progress * 100))
                            {
                                loggedPercent++;
                                _logService.Info("正在下载 Client.zip " + progress.ToString("P"));
                            }
                        });
                    }
                    //下载成功后才删除旧的安装
                    if (isFileDowload && !Global.AppPath.ToUpper().Contains("DESKTOP"))
                    {
                        // Removed files and folders go to the recycle bin rather than being erased
                        // outright.
                        var files = Directory.GetFiles(Global.AppPath, "*.*", SearchOption.TopDirectoryOnly);
                        foreach (var file in files)
                        {
                            try
                            {
                                _logService.Info("删除文件：" + file);
                                string fileName = Path.GetFileName(file);
                                string processName = Process.GetCurrentProcess().ProcessName;
                                // Top-level files whose names contain this process's name are kept
                                // here; in a full install the batch file written later deletes
                                // them instead.
                                if (fileName.Contains(processName)) continue;

                                // Locked files are skipped, and any other error is logged while
                                // the loop continues with the next file.
                                var isLock = IsFileLocked(file);
                                if (!isLock)
                                {
                                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logService.Error(ex.Message);
                            }
                        }
                        // The DataFilePath comparison is an exact string match, so DataFilePath
                        // must be formatted the same way Directory.GetDirectories returns paths.
                        var dirs = Directory.GetDirectories(Global.AppPath);
                        foreach (var dir in dirs)
                        {
                            //保留已下载的安装包
                            if (dir == Global.DataFilePath) continue;
                            try
                            {
                                _logService.Info("删除文件夹：" + dir);
                                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(dir, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                            }
                            catch (Exception ex)
                            {
                                _logService.Error(ex.Message);
                            }
                        }
                    }
                }
                else
                {
                    // client.json is downloaded only when no local copy exists; an existing file
                    // is reused as it is.
                    string UpdateInfoPath = Path.Combine(Global.DataFilePath, "client.json");
                    if (!File.Exists(UpdateInfoPath))
                    {
                        OssObjectSummary ossFile = await _ossService.FindObjectAsync("mx-cn-sz", "client/client.json");
                        if (ossFile != null)
                        {
                            isFileDowload = await _ossService.DownloadFileAsync(ossFile.Key, UpdateInfoPath, "mx-cn-sz", null);
                        }
                    }
                    // If client.json is neither present nor downloadable, this read throws and the
                    // task's fault continuation logs the message.
                    string content = File.ReadAllText(UpdateInfoPath);
                    JObject updateInfo = JObject.Parse(content);
                    // The "filepath" field names the package object to fetch; the download is
                    // always saved as client.zip.
                    string filepath = $"{updateInfo["filepath"]}";
                    OssObjectSummary app = await _ossService.FindObjectAsync("mx-cn-sz", filepath);
                    zipPath = Path.Combine(Global.DataFilePath, "client.zip");
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    // Reset so the result reflects only the package download, not the client.json
                    // download.
                    isFileDowload = false;
                    if (app != null)
                    {
                        int loggedPercent = 0;
                        isFileDowload = await _ossService.DownloadFileAsync(app.Key, zipPath, "mx-cn-sz", (progress) =>
                        {
                            if (loggedPercent != (int)(progress * 100))
                            {
                                loggedPercent++;
                                _logService.Info("正在下载 Client.zip " + progress.ToString("P"));
                            }
                        });
                    }
                }
                if (isFileDowload)
                {
                    try
                    {
                        // extractRoot is AppPath, or the current directory when AppPath is empty,
                        // as a full path ending in a separator. With that separator, a root of
                        // "App" cannot pass the prefix test for a sibling folder such as "App2".
                        string extractRoot = Path.GetFullPath(string.IsNullOrEmpty(Global.AppPath) ? "." : Global.AppPath);
                        if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            extractRoot += Path.DirectorySeparatorChar;
                        }
                        using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                        {
                            foreach (ZipArchiveEntry entry in zip.Entries)
                            {

                                string entryOutputPath = Path.GetFullPath(Path.Combine(Global.AppPath, entry.FullName));
                                // Entries that resolve outside the root, for example through ".."
                                // segments, are logged and skipped.
                                if (!entryOutputPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                                {
                                    _logService.Error("跳过无效的压缩包条目：" + entry.FullName);
                                    continue;
                                }
                                // Entries with an empty file name are directory entries and are
                                // not extracted; folders are created only when a file inside them
                                // is written.
                                if (Path.GetFileName(entryOutputPath).Length > 0)
                                {
                                    string directory = Path.GetDirectoryName(entryOutputPath);
                                    if (directory.Length > 0)
                                    {
                                        Directory.CreateDirectory(directory);
                                    }
                                    // overwrite: true replaces files from the previous install. An
                                    // exception here ends extraction and is logged by the catch
                                    // below, so no batch file is written.
                                    entry.ExtractToFile(entryOutputPath, overwrite: true);
                                }

                            }
                        }
                        string TargetPath = Path.Combine(Global.AppPath, "RALNOVIA.UpdateAssistant.exe");
                        string LinkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"RALNOVIA.UpdateAssistant.lnk");
                        string comLinkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), $"RALNOVIA.UpdateAssistant.lnk");
                        // The shortcut is created on the current user's desktop only when neither
                        // that desktop nor the common desktop already has one.
                        if (!File.Exists(LinkPath) && !File.Exists(comLinkPath))
                        {
                            // A COM object created from this CLSID is late-bound through dynamic.
                            // Its CreateShortcut result is cast to IWshShortcut, pointed at the
                            // update assistant, and saved.
                            dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(Guid.Parse("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
                            var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(LinkPath);
                            link.TargetPath = TargetPath;
                            link.WorkingDirectory = Global.AppPath;
                            link.Save();
                        }
                        string batchFilePath = Path.Combine(Global.AppPath, "RunUpdateAssistant.bat");
                        if (!File.Exists(batchFilePath))
                        {
                            File.Delete(batchFilePath);
                        }
                        StringBuilder sbBat = new StringBuilder();
                        // In a full install the batch also deletes two library files and each
                        // top-level file containing this process's name, which the cleanup loop
                        // skipped. The update batch only starts the assistant.
                        if (isFullInstall)
                        {
                            //Client
                            sbBat.Append($"ping 1.1.1.1 -n 1 -w 1000 > Nul \n");
                            sbBat.Append($"del \"{Path.Combine(Global.AppPath, "Microsoft.Xaml.Behaviors.dll")}\" \n");
                            sbBat.Append($"del \"{Path.Combine(Global.AppPath, "Newtonsoft.Json.dll")}\" \n");

                            var files = Directory.GetFiles(Global.AppPath, "*.*", SearchOption.TopDirectoryOnly);
                            foreach (var file in files)
                            {
                                string fileName = Path.GetFileName(file);
                                string processName = Process.GetCurrentProcess().ProcessName;
                                if (fileName.Contains(processName))
                                {
                                    sbBat.Append($"del \"{file}\" \n");
                                }
                            }
                        }

                        // Every batch ends by launching the update assistant; the StreamWriter
                        // overwrites any existing batch file.
                        sbBat.Append($"start \"\" \"{TargetPath}\"");
                        using (StreamWriter writer = new StreamWriter(batchFilePath))
                        {
                            writer.Write(sbBat.ToString());
                        }
                        // Application.Shutdown must be called on the dispatcher thread, so
                        // starting the hidden batch and shutting down both run here.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Process.Start(new ProcessStartInfo(batchFilePath)
                            {
                                WindowStyle = ProcessWindowStyle.Hidden,
                            });
                            Application.Current.Shutdown();
                        });
                    }
                    catch (Exception ex)
                    {
                        _logService.Error(ex.Message);
                    }
                }
                else
                {
                    // Reached when the package was not found or the download returned false.
                    _logService.Error("下载更新文件失败！");
                }
            }).ContinueWith(t => _logService.Error(t.Exception!.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Runs the driver installer on a worker task. On success it sets IsNeetReboot, then on the
        /// UI thread logs the result and immediately asks whether to reboot.
        /// </summary>
        private void OnInstallDriver()
        {
            Task.Run(async () =>
            {
                try
                {
                    bool isInstalled = await RuntimeHelper.InstallDeviceDrive(_logService);
                    if (isInstalled)
                    {
                        IsNeetReboot = true;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _logService.Suc("驱动安装成功, 重启电脑后生效");
                            OnReboot(null);
                        });
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            _logService.Error("驱动安装失败");
                        });
                    }

                }
                catch (Exception ex)
                {
                    // This is logged from the worker thread, whereas the success and failure
                    // messages go through the Dispatcher.
                    _logService.Error(ex.Message);
                }
            });
        }

        public ICommand RebootCommand
        {
            get
            {
                return new DelegateCommand<object>(OnReboot);
            }
        }

        /// <summary>
        /// Reboots only after the user confirms; "/r /t 0" restarts the machine with no delay.
        /// </summary>
        private void OnReboot(object obj)
        {
            bool isConfirmed = _dialogService.Show("是否现在重启电脑？", boxImage: 1);
            if (isConfirmed)
            {
                Process.Start("shutdown", "/r /t 0");
            }
        }

        /// <summary>
        /// Opening with FileShare.None fails with IOException while any other handle is open on the
        /// file, and that is taken as locked. Other exception types, such as access denial, are not
        /// caught here and reach the caller's catch.
        /// </summary>
        public static bool IsFileLocked(string filePath)
        {
            try
            {
                // 尝试以只读方式打开文件
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    stream.Close();
                }
                return false;
            }
            catch (IOException)
            {
                // 如果捕获到异常，说明文件被占用或锁定
                return true;
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return new DelegateCommand<object>(OnClose);
            }
        }

        private void OnClose(object obj)
        {
            // The parameter is the window's closing CancelEventArgs; declining the confirmation
            // sets Cancel and keeps the window open.
            if (obj is System.ComponentModel.CancelEventArgs arg)
            {
                bool isConfirmed = _dialogService.Show(LanguageHelper.FindLangValue("LanTipsCloseApp"), boxImage: 1);
                if (!isConfirmed) { arg.Cancel = true; }
            }
        }


    }
}
