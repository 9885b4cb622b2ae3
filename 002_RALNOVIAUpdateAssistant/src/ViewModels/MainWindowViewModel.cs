/*
 * Drives the main window. It switches the content region among six views by index, shows a clock,
 * shows the PC and firmware version strings, and syncs M8 firmware files from object storage into
 * a local folder while reporting progress. On load it creates the data and temp folders, starts a
 * background task that fetches the version files and then ticks the clock, and selects the home
 * view. Device-connect events from the event aggregator show or hide the download button. A
 * Closing event asks for confirmation through the dialog service.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Base.Events;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.ViewModels
{
    internal class MainWindowViewModel : RALNOVIAViewBase
    {
        readonly ApiService _apiService;
        readonly OssService _ossService;
        readonly ClientDialogService _dialogService;
        readonly IRegionManager _regionManager;

        /// <summary>
        /// Starts at -1, so the assignment in OnLoaded counts as a change unless
        /// Global.LanguageIndex is also -1. Every change is written back to Global.LanguageIndex.
        /// </summary>
        int _languageIndex = -1;
        public int LanguageIndex
        {
            get { return _languageIndex; }
            set
            {
                if (SetProperty(ref _languageIndex, value))
                {                    
                    Global.LanguageIndex = value;
                }
            }
        }

        string _dateTimeNow;
        public string DateTimeNow
        {
            get { return _dateTimeNow; }
            set { SetProperty(ref _dateTimeNow, value); }
        }

        /// <summary>
        /// Starts at -1, so the `ModuleIndex = 0` assignment in OnLoaded counts as a change and
        /// navigates to the home view.
        /// </summary>
        int _moduleIndex = -1;
        public int ModuleIndex
        {
            get { return _moduleIndex; }
            set
            {
                if (SetProperty(ref _moduleIndex, value))
                {
                    // Maps each index to a view in the NavAllHomeContent region: 0 home, 1
                    // product, 2 model type, 3 about, 4 manual and 5 feedback. Any other value is
                    // stored without navigating anywhere.
                    switch (value)
                    {
                        case 0:
                            _regionManager.RequestNavigate(RegionNames.NavAllHomeContent, ControlNames.ViewHome);
                            break;
                        case 1:
                            _regionManager.RequestNavigate(RegionNames.NavAllHomeContent, ControlNames.ViewProduct);
                            break;
                        case 2:
                            _regionManager.RequestNavigate(RegionNames.NavAllHomeContent, ControlNames.ViewModelType);
                            break;
                        case 3:
                            _regionManager.RequestNavigate(RegionNames.NavAllHomeContent, ControlNames.ViewAbout);
                            break;
                        case 4:
                            _regionManager.RequestNavigate(RegionNames.NavAllHomeContent, ControlNames.ViewManual);
                            break;
                        case 5:
                            _regionManager.RequestNavigate(RegionNames.NavAllHomeContent, ControlNames.ViewFeedback);
                            break;
                    }
                }
            }
        }

        string _pcVersion;
        public string PcVersion
        {
            get { return _pcVersion; }
            set { SetProperty(ref _pcVersion, value); }
        }

        string _m8FwVersion;
        public string M8FwVersion
        {
            get { return _m8FwVersion; }
            set { SetProperty(ref _m8FwVersion, value); }
        }

        string _m9FwVersion;
        public string M9FwVersion
        {
            get { return _m9FwVersion; }
            set { SetProperty(ref _m9FwVersion, value); }
        }

        string _m3FwVersion;
        public string M3FwVersion
        {
            get { return _m3FwVersion; }
            set { SetProperty(ref _m3FwVersion, value); }
        }

        string _progressMsg;
        public string ProgressMsg
        {
            get { return _progressMsg; }
            set { SetProperty(ref _progressMsg, value); }
        }

        double _currentProgressValue;
        public double CurrentProgressValue
        {
            get { return _currentProgressValue; }
            set { SetProperty(ref _currentProgressValue, value); }
        }

        bool _isProgressShow;
        public bool IsProgressShow
        {
            get { return _isProgressShow; }
            set { SetProperty(ref _isProgressShow, value); }
        }

        /// <summary>
        /// Shown until the first DeviceConnectEvent arrives; after that it follows the connection
        /// flag.
        /// </summary>
        bool _isBtnDownloadShow = true;
        public bool IsBtnDownloadShow
        {
            get { return _isBtnDownloadShow; }
            set { SetProperty(ref _isBtnDownloadShow, value); }
        }

        public MainWindowViewModel(IRegionManager regionManager,
            IEventAggregator eventAggregator,
            ClientDialogService dialogService,
            OssService ossService,
            ApiService apiService)
        {
            _dialogService = dialogService;
            _regionManager = regionManager;
            _ossService = ossService;
            _apiService = apiService;
            // From here on each published connect state sets IsBtnDownloadShow through
            // OnDeviceConnect.
            eventAggregator.GetEvent<DeviceConnectEvent>().Subscribe(OnDeviceConnect);
        }

        private void OnDeviceConnect(bool isConnected)
        {
            IsBtnDownloadShow = isConnected;
        }

        public ICommand LoadedCommand
        {
            // Like the other commands in this class, each read creates a new DelegateCommand.
            get { return new DelegateCommand<object>(OnLoaded); }
        }

        private void OnLoaded(object obj)
        {
            // InitVersion writes downloaded files into DataFilePath and CheckUpdateFile writes
            // into TempPath, so both folders must exist before either one runs.
            if (!Directory.Exists(Global.DataFilePath))
            {
                Directory.CreateDirectory(Global.DataFilePath);
            }
            if (!Directory.Exists(Global.TempPath))
            {
                Directory.CreateDirectory(Global.TempPath);
            }

            // InitVersion is async void, so the clock loop starts as soon as InitVersion reaches
            // its first unfinished await, not after it completes. The loop never ends and sets
            // DateTimeNow every 500 ms from a pool thread.
            Task.Run(() =>
            {
                InitVersion();

                while (true)
                {
                    // The format puts two spaces between the date and the time and ends with the
                    // weekday name in the current culture.
                    DateTimeNow = DateTime.Now.ToString("yyyy-MM-dd  HH:mm:ss dddd");
                    Thread.Sleep(500);
                }
            });

            LanguageIndex = Global.LanguageIndex;
            ModuleIndex = 0; //默认首页           
        }

        /// <summary>
        /// Fetches two version files. For each one, the local copy is downloaded again only when it
        /// is missing or its MD5 differs from the stored object's ETag, and the file is then
        /// parsed. Everything runs in one try block, so an exception in the M8 part also skips the
        /// M3 part and PcVersion; the exception is logged.
        /// </summary>
        async void InitVersion()
        {
            try
            {
                #region 获取M8固件版本信息
                string fileName = "Update.json";
                string localFilePath = Path.Combine(Global.DataFilePath, fileName);
                var ossObject = await _ossService.FindObjectAsync("mx-cn-sz", fileName);
                if (ossObject != null)
                {
                    // An unchanged file is read from disk and not downloaded again.
                    if (!File.Exists(localFilePath) || HashHelper.GetFileMD5(localFilePath) != ossObject.ETag)
                    {
                        if (File.Exists(localFilePath))
                        {
                            File.Delete(localFilePath);
                        }
                        await _ossService.DownloadFileAsync(ossObject.Key, localFilePath, "mx-cn-sz");
                    }
                    string content = File.ReadAllText(localFilePath);
                    // Parsed as a dynamic object; the versions are read from SystemVer.Version and
                    // M9SystemVer.Version.
                    dynamic json = JsonConvert.DeserializeObject(content);

                    M8FwVersion = json.SystemVer.Version;
                    M9FwVersion = json.M9SystemVer.Version;
                }
                #endregion

                #region 获取M3固件版本信息
                fileName = "firmware/M3.config";
                localFilePath = Path.Combine(Global.DataFilePath, "M3.config");
                ossObject = await _ossService.FindObjectAsync("m3-cn-sz", fileName);
                if (ossObject != null)
                {
                    if (!File.Exists(localFilePath) || HashHelper.GetFileMD5(localFilePath) != ossObject.ETag)
                    {
                        if (File.Exists(localFilePath))
                        {
                            File.Delete(localFilePath);
                        }
                        await _ossService.DownloadFileAsync(ossObject.Key, localFilePath, "m3-cn-sz");
                    }
                    // Uses the first line that contains "ConfigVersion" and takes the text between
                    // the first and second '='. For example, "ConfigVersion = 1.2.3" gives
                    // "1.2.3". If no line matches, M3FwVersion keeps its previous value.
                    string[] lines = File.ReadAllLines(localFilePath);
                    foreach (var line in lines)
                    {
                        if (line.Contains("ConfigVersion"))
                        {
                            string[] parts = line.Split('=');
                            M3FwVersion = parts[1].Trim();
                            break;
                        }
                    }
                }
                #endregion

                var assembly = Assembly.GetExecutingAssembly();
                var fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location);
                PcVersion = $"v{fileVersion.FileMajorPart}.{fileVersion.FileMinorPart}.{fileVersion.FileBuildPart}";
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("加载版本信息", ex);
            }
        }

        public ICommand DownloadFilesCommand
        {
            get { return new DelegateCommand<object>(OnDownloadFiles); }
        }

        private async void OnDownloadFiles(object obj)
        {
            await CheckUpdateFile();
        }

        /// <summary>
        /// 同步更新文件
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckUpdateFile()
        {
            // Syncs the local M8 folder with the firmware/m8 listing. It downloads the CRC list
            // and deletes local files not named in it. It then walks the CRC entries, downloading
            // each file that is missing or whose MD5 differs from its ETag. Progress text and
            // percentage are updated along the way, and the bar is hidden on every exit path.
            IsProgressShow = true;
            CurrentProgressValue = 0;
            ProgressMsg = "";
            // Stays false when the listing comes back null, so in that case the sync reports
            // failure without doing any other work.
            bool result = false;
            //设置文件oss路径
            string ossFwPath = "firmware/m8";
            string bucketName = "mx-cn-sz";
            string localPath = Path.Combine(Global.BurnFileSavePath, "M8");
            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }
            try
            {
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsCheckUpdateFiles");
                var list = await _ossService.ListObjectsAsync("mx-cn-sz", "firmware/m8");                
                if (list != null)
                {                    
                    //获取本地下载文件
                    var files = Directory.GetFiles(localPath, "*", SearchOption.AllDirectories);

                    // The CRC file is downloaded to the temp folder under a fixed name,
                    // overwriting any earlier run's copy.
                    string localCrcPath = Path.Combine(Global.TempPath, "M8FileCrc.crc");

                    // The CRC list is first saved to the temp folder and copied into the firmware
                    // folder only after a successful download; a failed download fails the sync.
                    result = await _ossService.DownloadFileAsync(ossFwPath + "/FileCrc.crc", localCrcPath, bucketName);
                    if (!result)
                    {
                        LogHelper.Instance.LogInfo($"[M8][下载CRC文件失败]");
                        IsProgressShow = false;
                        return false;
                    }
                    File.Copy(localCrcPath, Path.Combine(localPath, "FileCrc.crc"), true);

                    // A CRC file that cannot be parsed ends the sync before any local file is
                    // deleted or downloaded.
                    var crcModel = CRCFileHelper.GetCRCByFile(localCrcPath);
                    if (crcModel == null)
                    {
                        LogHelper.Instance.LogInfo($"[M8][读取CRC文件失败]");
                        IsProgressShow = false;
                        return false;
                    }

                    //获取固件包内所有文件
                    List<string> crcList = crcModel.FileData.Select(x => x.Key.ToLower()).ToList();

                    //校验本地的每个文件，如果不存在CRC中此文件，则删除
                    for (int i = 0; i < files.Length; i++)
                    {
                        //跳过CRC文件
                        if (files[i].Contains("FileCrc.crc")) continue;
                        //移除与本地的无关路径减少匹配出错
                        string file = files[i].Replace(localPath, "").ToLower();
                        // A local file is kept only when its lower-cased relative path is a CRC key.
                        if (!crcList.Contains(file))
                        {
                            // The key comparison uses the path relative to localPath, lower-cased.
                            // For example, "<localPath>\sub\A.bin" becomes "\sub\a.bin", so a CRC
                            // key must start with a separator and match in lower case for the file
                            // to be kept.
                            System.IO.File.Delete(files[i]);
                        }
                    }

                    string localFilePath = "";
                    // Count and index make up the "[Count:index]" part of the progress text; index
                    // is 1-based.
                    var Count = crcModel.FileData.Count;
                    var index = 0;
                    foreach (var item in crcModel.FileData)
                    {
                        index++;
                        ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Checking")} [{Count}:{index}] {item.Key}";
                        // Backslashes in the key become slashes. For example, key "\sub\a.bin"
                        // gives "firmware/m8/sub/a.bin", which must match a listed object key
                        // exactly, including case.
                        string osskey = ossFwPath + item.Key.Replace("\\", "/");
                        var ossObject = list.FirstOrDefault(x => x.Key == osskey);
                        if (ossObject != null)
                        {
                            // The path is built by string concatenation, not Path.Combine, so the
                            // key's leading separator places the file under the M8 folder.
                            // IsInsideFolder then rejects keys that resolve outside that folder,
                            // such as ones containing "..", and this ends the whole sync.
                            localFilePath = Path.Combine(Global.BurnFileSavePath, "M8" + item.Key);
                            if (!IsInsideFolder(localPath, localFilePath))
                            {
                                LogHelper.Instance.LogInfo($"[M8][文件路径无效]{item.Key}");
                                result = false;
                                break;
                            }
                            // Set true before the hash check so a file that is already up to date
                            // counts as success. The value left by the last iteration becomes the
                            // method's result.
                            result = true;
                            if (!File.Exists(localFilePath) || HashHelper.GetFileMD5(localFilePath) != ossObject.ETag)
                            {
                                if (File.Exists(localFilePath))
                                {
                                    File.Delete(localFilePath);
                                }
                                // The callback shows the download fraction with the "P" format;
                                // for example, 0.5 shows as 50% in the current culture's percent
                                // style.
                                result = await _ossService.DownloadFileAsync(osskey, localFilePath, bucketName, progress =>
                                 {
                                     ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Downloading")} [{Count}:{index}] {item.Key} {progress.ToString("P")}";
                                 });
                                if (!result)
                                {
                                    LogHelper.Instance.LogInfo($"[M8][校验更新文件失败]");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            LogHelper.Instance.LogInfo($"[M8][OSS文件不存在]{osskey}");
                            // One missing object ends the loop and fails the sync.
                            result = false;
                            break;
                        }
                        // Example: after file 3 of 12 the bar reads 25.
                        CurrentProgressValue = (double)index / Count * 100;
                        await Task.Delay(1);
                    }
                }                
            }
            catch (Exception ex)
            {
                // The exception is logged, result keeps the value it had when the exception was
                // thrown, and the progress bar is still hidden below.
                LogHelper.Instance.LogError($"[M8][校验本地更新文件异常]", ex);
            }
            if (result)
            {
                LogHelper.Instance.LogInfo($"[M8][校验更新文件完成]");
            }
            IsProgressShow = false;
            return result;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // The root gets exactly one trailing separator, so a folder ending in "M8" does not
            // also match a sibling such as "M8x". The comparison ignores case.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public ICommand URICommand
        {
            get { return new DelegateCommand<object>(OnRunURI); }
        }

        private void OnRunURI(object obj)
        {
            // UseShellExecute hands the target string to the operating system's shell, so the
            // default handler opens it.
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo()
            {
                FileName = "www.vendor.example",
                UseShellExecute = true,
            };
            process.Start();
        }


        public ICommand CloseCommand
        {
            get { return new DelegateCommand<object>(OnClose); }
        }

        private void OnClose(object obj)
        {
            // Acts only when the argument is a CancelEventArgs, as the window's Closing event
            // supplies; any other argument is ignored.
            CancelEventArgs e = obj as CancelEventArgs;
            if (e != null)
            {
                bool answer = _dialogService.Show(LanguageHelper.FindLangValue("LanTipsCloseApp"), "", "", "", false, (int)ClientDialogEnum.Tips);
                // A false answer from the dialog cancels the close; a true answer lets it go
                // ahead.
                if (!answer)
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
