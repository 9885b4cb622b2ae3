/*
 * Drives the M3 device page. It syncs a local M3 folder with a remote file listing, then uses
 * M3AdbApiService and M3BurnerApiService to push custom pictures and videos, restore the defaults,
 * upgrade the app, pictures and firmware, or burn OTA images in loader mode. Each run follows the
 * same path: a confirm dialog, then CheckUpdateFile, then device steps on a worker task that raise
 * AllProgressValue, then a result dialog built from DeviceStatus. Steps that reboot the device
 * block on deviceArrivedEvent, which OnUSBChanged sets when an M3 connects. That event and its USB
 * handler exist only after OnNavigatedTo has run.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Base.Events;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Modules.ModuleHome.Models;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Services.M3;
using RALNOVIA.UpdateAssistant.Styles.Langs;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.ViewModels
{
    /// <summary>
    /// Acts as a Prism INavigationAware view model. OnNavigatedTo and OnNavigatedFrom attach and
    /// detach the USB listener, and LoadedCommand fills the slot lists and the OTA list.
    /// </summary>
    class HomeM3ViewModel : RALNOVIAViewBase, INavigationAware
    {
        #region 属性
        /// <summary>
        /// The services are handed in by the constructor and, being readonly, are never replaced
        /// afterwards.
        /// </summary>
        readonly ApiService _apiService = null;
        readonly M3AdbApiService _m3AdbApiService = null;
        readonly OssService _ossService = null;
        readonly ClientDialogService _dialogService = null;
        readonly IEventAggregator _eventAggregator = null;
        readonly UsbService _usbService = null;
        readonly M3BurnerApiService _m3BurnerApiService = null;

        /// <summary>
        /// CheckUpdateFile sets this after a successful check, and it is kept for the life of this
        /// view model. Later runs then skip the listing and download step entirely.
        /// </summary>
        private bool isCheckedUpdateFile;

        #region 属性
        /// <summary>
        /// Backing field of DeviceStatus. The setter also raises AllProgressTitle, because that
        /// text is computed only from this value. The 0 set in OnNavigatedTo maps to no title.
        /// </summary>
        private int _deviceStatus;
        /// <summary>
        /// 设备状态
        /// -1 升级失败
        /// 1 校验更新文件
        /// 2 升级中
        /// 3 升级成功
        /// </summary>
        public int DeviceStatus { get { return _deviceStatus; } set { if (SetProperty(ref _deviceStatus, value)) { RaisePropertyChanged("AllProgressTitle"); } } }

        /// <summary>
        /// Read when a run ends to fill the result dialog. Any status outside -1, 1, 2 and 3 yields
        /// an empty string, for example the 0 set on navigation.
        /// </summary>
        public string AllProgressTitle
        {
            get
            {
                var title = "";
                switch (DeviceStatus)
                {
                    case -1:
                        title = LanguageHelper.FindLangValue("Lan_Home_UpgradeFailed");
                        break;
                    case 1:
                        title = LanguageHelper.FindLangValue("Lan_Home_VerifyingUpdatedFiles");
                        break;
                    case 2:
                        title = LanguageHelper.FindLangValue("Lan_Home_UpgradeFiles");
                        break;
                    case 3:
                        title = LanguageHelper.FindLangValue("Lan_Home_UpgradeSuccess");
                        break;
                }
                return title;
            }
        }

        /// <summary>
        /// 进度消息
        /// </summary>
        private string _progressMsg;

        public string ProgressMsg
        {
            get { return _progressMsg; }
            set { SetProperty(ref _progressMsg, value); }
        }

        /// <summary>
        /// 总进度值
        /// </summary>
        private double _allProgressValue;

        /// <summary>
        /// Overall bar on a 0 to 100 scale. Each flow sets fixed milestones, and the file check
        /// covers only 0 to 20.
        /// </summary>
        public double AllProgressValue
        {
            get { return _allProgressValue; }
            set { SetProperty(ref _allProgressValue, value); }
        }

        /// <summary>
        /// 当前进度值
        /// </summary>
        private double _currentProgressValue;

        /// <summary>
        /// Per-stage bar on a 0 to 100 scale, used by the file check and the PIC upload loop.
        /// </summary>
        public double CurrentProgressValue
        {
            get { return _currentProgressValue; }
            set { SetProperty(ref _currentProgressValue, value); }
        }

        private bool _isProgressShow;

        /// <summary>
        /// Becomes true in CheckUpdateFile and false at the end of each command handler. Only a
        /// real change publishes M3DeviceUpdatingEvent, so subscribers hear each start and each end
        /// once.
        /// </summary>
        public bool IsProgressShow
        {
            get { return _isProgressShow; }
            set
            {
                if (SetProperty(ref _isProgressShow, value))
                {
                    _eventAggregator.GetEvent<M3DeviceUpdatingEvent>().Publish(value);
                }
            }
        }

        private int _moduleType;

        /// <summary>
        /// While a run is in progress, a new value is dropped without notification, so the module
        /// cannot be switched mid-update.
        /// </summary>
        public int ModuleType
        {
            get { return _moduleType; }
            set
            {
                if (IsProgressShow) return;
                SetProperty(ref _moduleType, value);
            }
        }

        /// <summary>
        /// OnLoaded creates six image slots and five video slots. Each slot's Index decides its
        /// file name on the device, and a slot with an empty FilePath is skipped on upload.
        /// </summary>
        ObservableCollection<CustomM3Model> _customImgSourceList = new ObservableCollection<CustomM3Model>();
        public ObservableCollection<CustomM3Model> CustomImgSourceList
        {
            get { return _customImgSourceList; }
            set { SetProperty(ref _customImgSourceList, value); }
        }
        ObservableCollection<CustomM3Model> _customVideoSourceList = new ObservableCollection<CustomM3Model>();
        public ObservableCollection<CustomM3Model> CustomVideoSourceList
        {
            get { return _customVideoSourceList; }
            set { SetProperty(ref _customVideoSourceList, value); }
        }
        /// <summary>
        /// A new DelegateCommand is built on every read, and the bound slot model arrives as the
        /// parameter.
        /// </summary>
        public ICommand SelectImageFileCommand
        {
            get
            {
                return new DelegateCommand<object>(OnSelectImageFile);
            }
        }

        /// <summary>
        /// A parameter that is not a slot model is ignored. Cancelling the dialog leaves the slot's
        /// current path untouched.
        /// </summary>
        private void OnSelectImageFile(object obj)
        {
            if (obj is CustomM3Model model)
            {
                var openFile = new OpenFileDialog();
                openFile.Filter = "Image file|*.jpg;*.jpeg;*.png;*.bmp";
                if (openFile.ShowDialog() == DialogResult.OK)
                {
                    model.FilePath = openFile.FileName;
                }
            }
        }

        public ICommand DeleteFileCommand
        {
            get
            {
                return new DelegateCommand<object>(OnDeleteFile);
            }
        }

        /// <summary>
        /// Clearing the path does not touch the device; it only makes UpdateCustomFileToDevice skip
        /// this slot.
        /// </summary>
        private void OnDeleteFile(object obj)
        {
            if (obj is CustomM3Model model)
            {
                model.FilePath = string.Empty;
            }
        }

        public ICommand SelectVideoFileCommand
        {
            get
            {
                return new DelegateCommand<object>(OnSelectVideoFile);
            }
        }

        private void OnSelectVideoFile(object obj)
        {
            if (obj is CustomM3Model model)
            {
                var openFile = new OpenFileDialog();
                openFile.Filter = "Video file|*.mp4";
                if (openFile.ShowDialog() == DialogResult.OK)
                {
                    model.FilePath = openFile.FileName;
                }
            }
        }

        public ICommand UpdateCustomFileCommand
        {
            get { return new DelegateCommand<object>(OnUpdateCustomFile); }
        }

        /// <summary>
        /// A parameter that formats as "0" selects the restore path. Anything else selects the
        /// custom upload, including null, which formats as an empty string. Declining the tips
        /// dialog returns before any progress is shown.
        /// </summary>
        private async void OnUpdateCustomFile(object obj)
        {
            //0 default
            var isRestore = $"{obj}" == "0";
            var isRes = _dialogService.Show(isRestore ? LanguageHelper.FindLangValue("Lan_Home_M3_TipsRestorePictureVideo") : LanguageHelper.FindLangValue("Lan_Home_M3_TipsUpgradePictureVideo"), "", "", "", false, (int)ClientDialogEnum.Tips);
            if (!isRes) return;
            // A failed check skips the device work and falls through with false. DeviceStatus then
            // becomes -1, and the failure dialog still appears.
            isRes = await CheckUpdateFile();
            if (isRes)
            {
                // 20 is where the file check leaves the overall bar, since CheckUpdateFile scales
                // its own progress to at most 20.
                AllProgressValue = 20;
                DeviceStatus = 2;
                if (isRestore)
                {
                    isRes = await RestoreFileToDevice();
                }
                else
                {
                    isRes = await UpdateCustomFileToDevice();
                }
            }
            //进度
            if (isRes)
            {
                DeviceStatus = 3;
                ProgressMsg = "";
            }
            else
            {
                DeviceStatus = -1;
            }
            // Success and failure both end here. Clearing IsProgressShow last unlocks ModuleType
            // and publishes the finished state.
            _dialogService.Show(AllProgressTitle, "", "", "", false, 0);
            IsProgressShow = false;
        }

        /// <summary>
        /// 默认恢复文件
        /// </summary>
        /// <returns></returns>
        private async Task<bool> RestoreFileToDevice()
        {
            // The sequence runs on a worker thread, so the final blocking wait stays off the UI
            // thread. Steps run strictly in order: clear, replace Custom_PIC, replace VIDEO,
            // reboot. The first failing result returns false and leaves the later steps undone.
            return await Task.Run(async () =>
            {
                //1.重置缓存
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsClearDeviceCache");
                var res = await _m3AdbApiService.Clear();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][清除app缓存失败]");
                    return false;
                }
                AllProgressValue = 30;
                //2.更新图片
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsUpdateCustomPicture");
                var devicePath = "Custom_PIC";
                // The defaults come from the local M3 folder under BurnFileSavePath, which
                // CheckUpdateFile keeps in line with the remote listing. Each device folder is
                // deleted before the local folder of the same name is pushed.
                var filePath = Path.Combine(Global.BurnFileSavePath, "M3", devicePath);
                res = await _m3AdbApiService.Delete(devicePath);
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][删除自定义图片失败]{devicePath}");
                    return false;
                }
                res = await _m3AdbApiService.Push(filePath, devicePath);
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][推送自定义图片失败]");
                    return false;
                }
                AllProgressValue = 60;
                //3.更新视频
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsUpdateCustomVideo");
                devicePath = "VIDEO";
                filePath = Path.Combine(Global.BurnFileSavePath, "M3", devicePath);
                res = await _m3AdbApiService.Delete(devicePath);
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][删除自定义视频失败]{devicePath}");
                    return false;
                }
                res = await _m3AdbApiService.Push(filePath, devicePath);
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][推送自定义视频失败]");
                    return false;
                }
                AllProgressValue = 90;
                //5.重启设备
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsRebootDevice");
                res = await _m3AdbApiService.Reboot();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][重启设备失败]");
                    return false;
                }
                AllProgressValue = 100;
                // The wait ends on the next M3 connection or after 10 seconds. Its result is not
                // checked, so reaching this point counts as success either way.
                deviceArrivedEvent.Reset();
                //等待设备重启完成
                deviceArrivedEvent.WaitOne(10000);
                LogHelper.Instance.LogInfo($"[M3][一键还原完成]");
                return true;
            });
        }

        /// <summary>
        /// 更新自定义文件
        /// </summary>
        /// <returns></returns>
        private async Task<bool> UpdateCustomFileToDevice()
        {
            // Unlike RestoreFileToDevice, no device folder is deleted here. Only slots with a path
            // are pushed, each to a name derived from its index.
            return await Task.Run(async () =>
            {
                //1.重置缓存
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsClearDeviceCache");
                var res = await _m3AdbApiService.Clear();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][清除app缓存失败]");
                    return false;
                }
                AllProgressValue = 30;
                //2.更新图片
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsUpdateCustomPicture");
                var devicePath = "Custom_PIC";
                foreach (var model in CustomImgSourceList)
                {
                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} {model.FilePath}...";
                    if (string.IsNullOrEmpty(model.FilePath)) continue;
                    // The device name comes from the slot index: slot 3 goes to
                    // Custom_PIC/Custom3.bmp. The name ends in .bmp whatever image type was
                    // chosen.
                    res = await _m3AdbApiService.Push(model.FilePath, $"{devicePath}/Custom{model.Index}.bmp");
                    if (res.Code != CmdErrCode.Succeed)
                    {
                        LogHelper.Instance.LogInfo($"[M3][推送自定义图片失败]{model.FilePath}");
                        return false;
                    }
                }
                AllProgressValue = 60;
                //3.更新视频
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsUpdateCustomVideo");
                devicePath = "VIDEO";
                foreach (var model in CustomVideoSourceList)
                {
                    // The message is set before the empty check, so an empty slot briefly shows
                    // the updating prefix with no path.
                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} {model.FilePath}...";
                    if (string.IsNullOrEmpty(model.FilePath)) continue;
                    // Video slot 2 is pushed as VIDEO/2.mp4.
                    res = await _m3AdbApiService.Push(model.FilePath, $"{devicePath}/{model.Index}.mp4");
                    if (res.Code != CmdErrCode.Succeed)
                    {
                        LogHelper.Instance.LogInfo($"[M3][推送自定义视频失败]{model.FilePath}");
                        return false;
                    }
                }
                AllProgressValue = 90;
                //4.重启设备
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsRebootDevice");
                res = await _m3AdbApiService.Reboot();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][重启设备失败]");
                    return false;
                }
                AllProgressValue = 100;
                deviceArrivedEvent.Reset();
                //等待设备重启完成
                deviceArrivedEvent.WaitOne(10000);
                LogHelper.Instance.LogInfo($"[M3][自定义更新视频/图片完成]");
                return true;
            });
        }

        public ICommand UpgradeSysCommand
        {
            get { return new DelegateCommand<object>(OnUpgradeSys); }
        }

        /// <summary>
        /// The whole run sits in a try block. An exception from any awaited step, including the
        /// worker task in UpdateFileToDevice, ends as status -1 and is logged before the result
        /// dialog.
        /// </summary>
        private async void OnUpgradeSys(object obj)
        {
            var isRes = _dialogService.Show(LanguageHelper.FindLangValue("LanTipsIsUpdateM3FW"), "", "", "", false, (int)ClientDialogEnum.Tips);
            if (!isRes) return;
            try
            {
                isRes = await CheckUpdateFile();
                if (isRes)
                {
                    AllProgressValue = 20;
                    DeviceStatus = 2;
                    //进度
                    ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsConnectDevice");
                    // The version query also serves as a connection probe. After a failing first
                    // query it retries up to 11 more times with 100 ms pauses: connectCount goes
                    // from 1 to 11, and the loop breaks once it exceeds 10, about 1.1 seconds at
                    // most.
                    var result = await _m3AdbApiService.QueryVersion();
                    var connectCount = 0;
                    //无法查询App版本就马上读App版本
                    while (result.Code != CmdErrCode.Succeed)
                    {
                        connectCount++;
                        result = await _m3AdbApiService.QueryVersion();
                        await Task.Delay(100);
                        if (connectCount > 10) break;
                    }
                    isRes = (result.Code == CmdErrCode.Succeed);
                    if (!isRes)
                        LogHelper.Instance.LogInfo($"[M3][读取App版本失败]");
                }
                // Each stage runs only if the one before succeeded. A single isRes flag carries
                // the outcome through device info, the file upload and the report upload.
                if (isRes)
                {
                    //3.获取设备信息
                    await GetDeviceInfo();
                    isRes = await UpdateFileToDevice();
                }
                if (isRes)
                {
                    //4.发送测试记录
                    await _apiService.UploadTestReport(Global.TestRecord, Global.Token);
                    LogHelper.Instance.LogInfo($"[M3][测试报告完成]");
                }
                if (isRes)
                {
                    DeviceStatus = 3;
                    ProgressMsg = "";
                }
                else
                {
                    DeviceStatus = -1;
                }
            }
            catch (Exception ex)
            {
                DeviceStatus = -1;
                LogHelper.Instance.LogError($"[M3][升级M3设备异常]", ex);
            }
            _dialogService.Show(AllProgressTitle, "", "", "", false, 0);
            IsProgressShow = false;
        }

        /// <summary>
        /// 校验更新文件
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckUpdateFile()
        {
            // These resets happen before the cached check. Every run therefore starts the bars at
            // zero and raises IsProgressShow, even when downloading is skipped.
            IsProgressShow = true;
            DeviceStatus = 1;
            AllProgressValue = 0;
            CurrentProgressValue = 0;
            ProgressMsg = "";
            if (isCheckedUpdateFile) return true;//重烧两次无需校验
            var result = false;
            string ossFwPath = "firmware/";
            string bucketName = "m3-cn-sz";
            // localPath is the same local M3 folder that every later device step reads from.
            string localPath = Path.Combine(Global.BurnFileSavePath, "M3");
            //1.校验更新文件
            try
            {
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsCheckUpdateFiles");
                List<Aliyun.OSS.OssObjectSummary> list;
                // Every object under the firmware/ prefix of the bucket is compared with the file
                // at the same relative path under localPath.
                list = await _ossService.ListObjectsAsync(bucketName, ossFwPath);
                if (list != null)
                {
                    string localFile = "";
                    var Count = list.Count;
                    var index = 0;
                    foreach (var item in list)
                    {
                        index++;
                        ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Checking")} [{Count}:{index}] {item.Key}";
                        // Keys ending in '/' are folder markers and only advance the counter. For
                        // a file key such as firmware/PIC/a.bmp, the prefix is stripped and
                        // slashes become backslashes, giving PIC\a.bmp under the local M3 folder.
                        if (item.Key.Last() != '/')
                        {
                            localFile = item.Key.Replace(ossFwPath, "").Replace("/", "\\");
                            localFile = Path.Combine(localPath, localFile);
                            result = true;
                            // A missing local file, or one whose MD5 differs from the listing's
                            // ETag, is deleted and downloaded again. A matching file is kept as it
                            // is.
                            if (!File.Exists(localFile) || HashHelper.GetFileMD5(localFile) != item.ETag)
                            {
                                if (File.Exists(localFile)) File.Delete(localFile);
                                result = await _ossService.DownloadFileAsync(item.Key, localFile, bucketName, progress => {
                                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Downloading")} [{Count}:{index}] {item.Key} {progress.ToString("P")}";
                                });
                                if (!result)
                                {
                                    LogHelper.Instance.LogInfo($"[M3][校验更新文件失败]");
                                    break;
                                }
                            }
                        }

                        // Progress per listed item: with 4 items, item 1 gives
                        // CurrentProgressValue 25 and AllProgressValue 5. The last item gives 100
                        // and 20, the value the commands continue from.
                        CurrentProgressValue = index * 1.0 / Count * 100;
                        AllProgressValue = CurrentProgressValue * 0.2;
                        // Awaiting the 1 ms delay lets queued UI work run between items.
                        await Task.Delay(1);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError($"[M3][校验更新文件异常]", ex);
                result = false;
            }
            // Only the result of the last file looked at is kept. A failed download breaks out of
            // the loop with false, and an exception sets it false. An empty or null listing
            // leaves result false, so the next run checks again.
            isCheckedUpdateFile = result;
            if (result)
                LogHelper.Instance.LogInfo($"[M3][校验更新文件完成]");
            return result;
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        /// <returns></returns>
        private async Task GetDeviceInfo()
        {
            // The device serial becomes DeviceId with a -[M3] suffix, so ABC123 gives ABC123-[M3].
            // Records is replaced by a single M3 entry with count 1, which drops any earlier
            // entries.
            ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsObtainDeviceInfo");
            var record = Global.TestRecord;
            var sn = await _m3AdbApiService.GetSerial();
            record.DeviceId = $"{sn}-[M3]";
            Global.TestRecord.Records = new List<ProductTypeRq>();
            Global.TestRecord.Records.Add(new ProductTypeRq() { ProductType = "M3", Count = 1 });
            LogHelper.Instance.LogInfo($"[M3][设备信息获取完成]");
        }

        /// <summary>
        /// 升级到设备
        /// </summary>
        /// <returns></returns>
        private async Task<bool> UpdateFileToDevice()
        {
            // Order on the worker thread: clear, missing PIC files, the app if its version
            // differs, the FW folder, M3.config, sync, then reboot and wait. The first failing
            // step returns false. The overall bar moves to 25, up to 45 during pictures, then 65,
            // 85, 90, 95 and 100.
            return await Task.Run(async () =>
            {
                //1.重置缓存
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsClearDeviceCache");
                var res = await _m3AdbApiService.Clear();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][清除缓存失败]");
                    return false;
                }
                AllProgressValue = 25;
                //2.升级图片
                ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} PIC...";
                var fileList = new List<string>();
                var filePath = Path.Combine(Global.BurnFileSavePath, "M3", "PIC");
                if (Directory.Exists(filePath))
                {
                    // A missing PIC folder leaves the list empty. The loop is then skipped, and
                    // the bar stays at 25 until the app step.
                    fileList = Directory.GetFiles(filePath, "*.bmp", SearchOption.AllDirectories).ToList();
                }
                var Count = fileList.Count;
                var index = 0;
                foreach (var bmpFile in fileList)
                {
                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Checking")} [{Count}:{index}] {bmpFile}";
                    // The device path starts at the first "PIC" in the full local path, with
                    // backslashes turned into slashes: ...\M3\PIC\sub\1.bmp becomes PIC/sub/1.bmp.
                    var picIndex = bmpFile.IndexOf("PIC");
                    var deviceBmpPath = bmpFile.Substring(picIndex, bmpFile.Length - picIndex).Replace("\\", "/");
                    //判断重复
                    res = await _m3AdbApiService.Query(deviceBmpPath);
                    if (res.Code != CmdErrCode.Succeed)
                    {
                        res = await _m3AdbApiService.Push(bmpFile, deviceBmpPath);
                        if (res.Code != CmdErrCode.Succeed)
                        {
                            LogHelper.Instance.LogInfo($"[M3][更新PIC失败]");
                            return false;
                        }
                    }
                    index++;
                    // With 10 files, the 5th makes CurrentProgressValue 50 and AllProgressValue
                    // 35, and the last reaches 45.
                    CurrentProgressValue = index * 1.0 / Count * 100;
                    AllProgressValue = 25 + CurrentProgressValue * 0.2;
                }
                //3.升级App
                ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} APP...";
                res = await _m3AdbApiService.QueryVersion();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][读取App版本失败]");
                    return false;
                }
                // The trimmed query output is compared by substring. A local AppVersion of 1.2
                // inside a device text of 1.2.0 counts as current and skips the install.
                var deviceVersion = res.Data.Trim();
                var m3config = ReadM3Config(Path.Combine(Global.BurnFileSavePath, "M3", "M3.config"));
                // The first AppVersion value in M3.config is the target version. If the file is
                // missing or lacks that key, the indexer throws, and OnUpgradeSys catches that as
                // a failed run.
                var localVersion = m3config["AppVersion"][0];
                if (!deviceVersion.Contains(localVersion))
                {
                    filePath = Path.Combine(Global.BurnFileSavePath, "M3", "APP");
                    if (Directory.Exists(filePath))
                    {
                        fileList = Directory.GetFiles(filePath, "*.apk", SearchOption.AllDirectories).ToList();
                    }
                    // The APK chosen is the first whose path contains the version text.
                    filePath = fileList.FirstOrDefault(f => f.Contains(localVersion));
                    if (string.IsNullOrEmpty(filePath))
                    {
                        LogHelper.Instance.LogInfo($"[M3][未找到匹配的APP]{filePath}");
                        return false;
                    }
                    res = await _m3AdbApiService.Install(filePath);
                    if (res.Code != CmdErrCode.Succeed)
                    {
                        LogHelper.Instance.LogInfo($"[M3][安装APP失败]");
                        return false;
                    }
                }
                AllProgressValue = 65;
                //4.升级FW
                ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} FW...";
                // FW is replaced as a whole folder: the device copy is deleted, then the local FW
                // folder is pushed under the same name.
                filePath = Path.Combine(Global.BurnFileSavePath, "M3", "FW");
                var devicePath = "FW";
                res = await _m3AdbApiService.Delete(devicePath);
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][删除FW失败]");
                    return false;
                }
                res = await _m3AdbApiService.Push(filePath, devicePath);
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][更新FW失败]");
                    return false;
                }
                //5.升级M3.config
                AllProgressValue = 85;
                ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} M3.config...";
                // The local M3.config, the same file that supplied AppVersion, is pushed after the
                // firmware.
                res = await _m3AdbApiService.Push(Path.Combine(Global.BurnFileSavePath, "M3", "M3.config"), "M3.config");
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][更新M3.config失败]");
                    return false;
                }
                //6.同步
                AllProgressValue = 90;
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsSyncDevice");
                // Sync runs after every file has been pushed, and the reboot and 10 second arrival
                // wait follow it as in the other flows.
                res = await _m3AdbApiService.Sync();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][同步失败]");
                    return false;
                }
                AllProgressValue = 95;
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsRebootDevice");
                res = await _m3AdbApiService.Reboot();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][重启失败]");
                    return false;
                }
                AllProgressValue = 100;
                deviceArrivedEvent.Reset();
                //等待设备重启完成
                deviceArrivedEvent.WaitOne(10000);
                return true;
            });
        }

        /// <summary>
        /// Parses key=value lines into lists, so a repeated key keeps every value in file order.
        /// Blank lines, lines starting with # or info, and any line without exactly one '=' are
        /// skipped. "AppVersion = 1.2" adds 1.2 under AppVersion, while "a=b=c" is dropped. A
        /// missing or empty file gives an empty dictionary.
        /// </summary>
        private Dictionary<string, List<string>> ReadM3Config(string path)
        {
            var dict = new Dictionary<string, List<string>>();
            if (!File.Exists(path)) return dict;
            var lines = File.ReadAllLines(path);
            if (lines.Length == 0) return dict;
            foreach (var line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("info")) continue;
                var parts = line.Split('=');
                if (parts.Length == 2)
                {
                    var key = parts[0].Trim();
                    if (!dict.ContainsKey(key)) dict.Add(key, new List<string>());
                    dict[key].Add(parts[1].Trim());
                }
            }
            return dict;
        }
        #endregion

        #region OTA
        private int _OTASelectedIndex;
        /// <summary>
        /// Selecting an entry copies it into CurrentOTAModel. A negative index, as a cleared
        /// selection gives, keeps the previous model.
        /// </summary>
        public int OTASelectedIndex
        {
            get { return _OTASelectedIndex; }
            set 
            {
                if (SetProperty(ref _OTASelectedIndex, value))
                {
                    if(value >= 0)
                        CurrentOTAModel = OTASourceList[value];
                }
            }
        }

        ObservableCollection<OTAModel> _otaSourceList = new ObservableCollection<OTAModel>();
        public ObservableCollection<OTAModel> OTASourceList
        {
            get { return _otaSourceList; }
            set { SetProperty(ref _otaSourceList, value); }
        }

        private OTAModel _currentOTAModel;
        public OTAModel CurrentOTAModel
        {
            get { return _currentOTAModel; }
            set { SetProperty(ref _currentOTAModel, value); }
        }

        public ICommand UpgradeOtaCommand
        {
            get { return new DelegateCommand<object>(OnUpgradeOta); }
        }

        /// <summary>
        /// Same frame as OnUpdateCustomFile: confirm, file check, then BurnerFileToDevice, with the
        /// overall bar starting at 20.
        /// </summary>
        private async void OnUpgradeOta(object obj)
        {
            var isRes = _dialogService.Show(LanguageHelper.FindLangValue("Lan_Home_M3_TipsUpgradeOTA"), "", "", "", false, (int)ClientDialogEnum.Tips);
            if (!isRes) return;
            isRes = await CheckUpdateFile();
            if (isRes)
            {
                AllProgressValue = 20;
                DeviceStatus = 2;
                //进度
                isRes = await BurnerFileToDevice();
            }
            //进度
            if (isRes)
            {
                DeviceStatus = 3;
                ProgressMsg = "";
            }
            else
            {
                DeviceStatus = -1;
            }
            _dialogService.Show(AllProgressTitle, "", "", "", false, 0);
            IsProgressShow = false;
        }

        /// <summary>
        /// 烧录文件
        /// </summary>
        /// <returns></returns>
        private async Task<bool> BurnerFileToDevice()
        {
            // Switches the device into loader mode through the adb service, then works through the
            // burner service: write the loader .bin, write each .img, reset. The bar reads 40
            // after the switch, 50 before the loader write, 60 before the images, 80 before the
            // reset and 100 at the end.
            return await Task.Run(async () =>
            {
                //1 切换loader模式
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsSwitchToLoaderMode");
                var res = await _m3AdbApiService.RebootLoader();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][切换至loader模式失败]");
                    return false;
                }
                // The wait allows up to 10 seconds for an M3 connection after the reboot. The
                // query below runs either way and decides whether loader mode was reached.
                deviceArrivedEvent.Reset();
                //等待设备loader模式
                deviceArrivedEvent.WaitOne(10000);

                //2 检查是否为loader模式
                AllProgressValue = 40;
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsCheckLoaderMode");
                res = await _m3BurnerApiService.QueryDevice();
                // The device query must succeed, and its output must contain loader in any letter
                // case, such as Loader or LOADER.
                if (res.Code != CmdErrCode.Succeed || !res.Data.ToLower().Contains("loader"))
                {
                    LogHelper.Instance.LogInfo($"[M3][检查loader模式失败]");
                    return false;
                }

                //3 写Loader文件
                AllProgressValue = 50;
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsBurnBinFile");
                // CurrentOTAModel comes from OnLoaded or from the list selection. No OTA folder
                // leaves it null, and an OTA folder with no .bin file leaves BinFilePath unset;
                // either way the run stops here.
                if (!File.Exists(CurrentOTAModel?.BinFilePath))
                {
                    ProgressMsg = $"{CurrentOTAModel?.BinFilePath} {LanguageHelper.FindLangValue("Lan_Home_M3_TipsFileNotExist")}";
                    LogHelper.Instance.LogInfo($"[M3][文件不存在]{CurrentOTAModel?.BinFilePath}");
                    return false;
                }
                res = await _m3BurnerApiService.WriteLoader(CurrentOTAModel.BinFilePath);
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][烧写Loader文件失败]{CurrentOTAModel.BinFilePath}");
                    return false;
                }

                //4 烧展boot分区镜像
                AllProgressValue = 60;
                // Images are written in the order OnLoaded found them, and each file name without
                // its extension names the partition, so boot.img is written to boot. A missing
                // file stops the run before anything more is written.
                foreach (var img in CurrentOTAModel.ImgFilePathList)
                {
                    if (!File.Exists(img))
                    {
                        ProgressMsg = $"{img} {LanguageHelper.FindLangValue("Lan_Home_M3_TipsFileNotExist")}";
                        LogHelper.Instance.LogInfo($"[M3][文件不存在]{img}");
                        return false;
                    }
                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_M3_TipsBurnImage")} {img}...";
                    var partName = Path.GetFileNameWithoutExtension(img);
                    res = await _m3BurnerApiService.WriteImg(partName, img);
                    if (res.Code != CmdErrCode.Succeed)
                    {
                        LogHelper.Instance.LogInfo($"[M3][烧录boot分区镜像失败]{img}");
                        return false;
                    }
                }

                //5 重启到maskrom模式
                AllProgressValue = 80;
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_M3_TipsSwitchToMaskromMode");
                // Resetting through the burner service is the last device step. The final wait for
                // the M3 to reconnect is limited to 10 seconds and does not affect the result.
                res = await _m3BurnerApiService.ResetDevice();
                if (res.Code != CmdErrCode.Succeed)
                {
                    LogHelper.Instance.LogInfo($"[M3][切换至maskrom模式失败]");
                    return false;
                }
                AllProgressValue = 100;
                deviceArrivedEvent.Reset();
                //等待设备重启完成
                deviceArrivedEvent.WaitOne(10000);
                return true;
            });
        }
        #endregion

        #endregion

        #region 方法
        public HomeM3ViewModel(ClientDialogService dialogService, IEventAggregator eventAggregator, UsbService usbService,
            ApiService apiService, OssService ossService, M3AdbApiService m3AdbApiService, M3BurnerApiService m3BurnerApiService)
        {
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _usbService = usbService;
            //API
            _apiService = apiService;
            _ossService = ossService;
            _m3AdbApiService = m3AdbApiService;
            _m3BurnerApiService = m3BurnerApiService;
            // The language subscription keeps the result title in step with the current language.
            LanguageHelper.LanguageChanged += LanguageChanged;
        }

        private void LanguageChanged(object sender, bool e)
        {
            RaisePropertyChanged("AllProgressTitle");
        }        
        #endregion

        #region INavigationAware
        public ICommand LoadedCommand
        {
            get { return new DelegateCommand<object>(OnLoaded); }
        }

        /// <summary>
        /// Runs on each load of the view. Adb processes are ended only when no run is in progress,
        /// so a running update keeps its connection. The slot lists are filled once, while the OTA
        /// list is rebuilt from disk every time.
        /// </summary>
        private void OnLoaded(object obj)
        {
            try
            {
                if (!IsProgressShow)
                    EndADBProcesses();
                if (CustomImgSourceList.Count == 0)
                {
                    for (int i = 1; i <= 6; i++)
                    {
                        CustomImgSourceList.Add(new CustomM3Model()
                        {
                            Index = i
                        });
                    }
                }
                if (CustomVideoSourceList.Count == 0)
                {
                    for (int i = 1; i <= 5; i++)
                    {
                        CustomVideoSourceList.Add(new CustomM3Model()
                        {
                            Index = i
                        });
                    }
                }
                // Each subfolder of M3\OTA becomes one entry holding its name, its log text, its
                // .bin file and its .img files. If a folder has several .bin files, the last one
                // in the listing wins.
                OTASourceList.Clear();
                var path = Path.Combine(Global.BurnFileSavePath, "M3", "OTA");
                if (!Directory.Exists(path)) return;
                var otaDirs = Directory.GetDirectories(path);
                if (otaDirs.Length == 0) return;
                for (int i = 0; i < otaDirs.Length; i++)
                {
                    var otaModel = new OTAModel();
                    otaModel.DirName = Path.GetFileName(otaDirs[i]);
                    // A folder with no UpdateLog.txt is listed with an empty log.
                    var logFile = Path.Combine(otaDirs[i], "UpdateLog.txt");
                    otaModel.LogMsg = File.Exists(logFile) ? File.ReadAllText(logFile) : "";
                    var files = Directory.GetFiles(otaDirs[i]);
                    foreach (var file in files)
                    {
                        var ext = Path.GetExtension(file);
                        if (ext == ".bin")
                        {
                            otaModel.BinFilePath = file;
                        }
                        else if (ext == ".img")
                        {
                            otaModel.ImgFilePathList.Add(file);
                        }
                    }
                    OTASourceList.Add(otaModel);
                }
                // The first folder becomes the current OTA model, or null when the list is empty.
                // The early returns above leave CurrentOTAModel as it was.
                CurrentOTAModel = OTASourceList.FirstOrDefault();
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError($"[M3][界面加载异常]", ex);
            }
        }
        /// <summary>
        /// 结束ADB服务进程
        /// </summary>
        private void EndADBProcesses()
        {
            // Ends every running process named adb. An exception from any Kill stops the loop, so
            // later processes stay running, and the error is logged without its details.
            try
            {
                var processes = Process.GetProcessesByName("adb");
                if (processes.Length == 0) return;
                foreach (var process in processes)
                {
                    process.Kill();
                }
            }
            catch (Exception)
            {
                LogHelper.Instance.LogError($"[结束adb任务]错误", null);
            }
        }

        /// <summary>
        /// This is an AutoResetEvent. Set releases one WaitOne and then resets
        /// itself. Each step that waits calls Reset first, so an earlier USB arrival cannot satisfy
        /// a later wait.
        /// </summary>
        AutoResetEvent deviceArrivedEvent;
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // A fresh event replaces any earlier one on each navigation, and status 0 clears the
            // result title. OnNavigatedFrom removes the USB handler added here.
            deviceArrivedEvent = new AutoResetEvent(false);
            DeviceStatus = 0;
            _usbService.USBChangedEvent += OnUSBChanged;
        }

        private void OnUSBChanged(UsbDeviceInfo deviceInfo)
        {
            // Only a connecting M3 device releases a waiting step; disconnects and other device
            // types are ignored. A Set with no waiter stays signalled until the next Reset.
            var deviceType = deviceInfo.DeviceType;
            var isConnected = deviceInfo.IsConnected;
            if (deviceType == DeviceType.M3 && isConnected)
            {
                //切换系统或boot成功后收到设备插入信息
                deviceArrivedEvent.Set();
            }
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true makes Prism reuse this instance for every navigation to the view.
            // State such as isCheckedUpdateFile and the slot lists therefore persists between
            // visits.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
            _usbService.USBChangedEvent -= OnUSBChanged;
        }
        #endregion
    }
}
