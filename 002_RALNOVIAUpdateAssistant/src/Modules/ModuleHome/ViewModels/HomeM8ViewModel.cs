/*
 * Drives a firmware upgrade of a device from one command. After the user confirms, it syncs a
 * local firmware folder with object storage, opens the device port and reads the device id and
 * test records. It then pushes changed files, uploads a test report and resets the device.
 * CheckUpdateFile, GetDeviceInfo and UpdateFileToDevice run in that order, each only if the one
 * before returned true. They share progress properties that split the overall bar into bands: 0–20
 * checking, 20–30 reading the device CRC list, 30–90 file transfer and 90–100 CRC upload. The port
 * name comes from navigation, and the local CRC file written by the check is what the update step
 * compares against the device.
 */
using Aliyun.OSS;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Base.Events;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Services.M8;
using RALNOVIA.UpdateAssistant.Styles.Langs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.ViewModels
{
    internal class HomeM8ViewModel : RALNOVIAViewBase, INavigationAware
    {
        #region 字段
        private readonly ApiService _apiService;
        private readonly M8ApiService _m8ApiService;
        private readonly OssService _ossService;
        private readonly ClientDialogService _dialogService;
        #endregion

        #region 属性
        /// <summary>
        /// Stage code read by AllProgressTitle: -1 failed, 1 checking files, 2 upgrading, 3
        /// succeeded; 0 or any other value gives an empty title. A real change also raises
        /// AllProgressTitle so the title follows it.
        /// </summary>
        private int _deviceStatus = 0;
        public int DeviceStatus
        {
            get { return _deviceStatus; }
            set
            {
                if (SetProperty(ref _deviceStatus, value))
                {
                    RaisePropertyChanged("AllProgressTitle");
                }
            }
        }

        /// <summary>
        /// Computed with no backing field, so the UI refreshes it only when DeviceStatus changes or
        /// the language changes.
        /// </summary>
        public string AllProgressTitle
        {
            get
            {
                string reValue = "";
                switch (DeviceStatus)
                {
                    case -1:
                        reValue = LanguageHelper.FindLangValue("Lan_Home_UpgradeFailed");
                        break;
                    case 1:
                        reValue = LanguageHelper.FindLangValue("Lan_Home_VerifyingUpdatedFiles");
                        break;
                    case 2:
                        reValue = LanguageHelper.FindLangValue("Lan_Home_UpgradeFiles");
                        break;
                    case 3:
                        reValue = LanguageHelper.FindLangValue("Lan_Home_UpgradeSuccess");
                        break;
                    default:
                        break;
                }
                return reValue;
            }
        }

        private string _progressMsg;
        public string ProgressMsg
        {
            get { return _progressMsg; }
            set { SetProperty(ref _progressMsg, value); }
        }

        private double _allProgressValue = 0;
        public double AllProgressValue
        {
            get { return _allProgressValue; }
            set { SetProperty(ref _allProgressValue, value); }
        }

        private double _currentProgressValue = 0;
        public double CurrentProgressValue
        {
            get { return _currentProgressValue; }
            set { SetProperty(ref _currentProgressValue, value); }
        }

        private bool _isProgressShow = false;
        public bool IsProgressShow
        {
            get { return _isProgressShow; }
            set { SetProperty(ref _isProgressShow, value); }
        }
        private int _moduleType = 0;

        /// <summary>
        /// Writes are dropped while IsProgressShow is true, so the module cannot be switched during
        /// an upgrade; a dropped write raises no change notification.
        /// </summary>
        public int ModuleType
        {
            get { return _moduleType; }
            set
            {
                if (IsProgressShow) { return; }
                SetProperty(ref _moduleType, value);
            }
        }

        #endregion

        #region 构造函数
        public HomeM8ViewModel(OssService ossService, ClientDialogService dialogService, ApiService apiService, M8ApiService m8ApiService)
        {
            _apiService = apiService;
            _ossService = ossService;
            _dialogService = dialogService;
            _m8ApiService = m8ApiService;
            // The handler re-raises AllProgressTitle so the title is looked up again in the new
            // language.
            LanguageHelper.LanguageChanged += LanguageChanged;
        }

        private void LanguageChanged(object sender, bool e)
        {
            RaisePropertyChanged("AllProgressTitle");
        }

        #endregion

        #region 命令接口
        public ICommand UpgradeSysCommand
        {
            get => new DelegateCommand<object>(OnUpgradeSys);
        }
        #endregion

        #region 事件方法
        /// <summary>
        /// Being async void, it must not let exceptions escape; the catch turns any throw in the
        /// stages into status -1 and still closes the port. Each stage runs only while isRes is
        /// still true.
        /// </summary>
        private async void OnUpgradeSys(object obj)
        {
            bool isRes = _dialogService.Show(LanguageHelper.FindLangValue("LanTipsIsUpdateM8FW"),"","","", false, (int)ClientDialogEnum.Tips);
            if (!isRes)
            {
                return;
            }
            try
            {
                // Cleared first so the final dialog can tell whether GetDeviceInfo read an id; any
                // failure before that, including a failed file check, ends with the reconnect tip
                // instead of the status title.
                Global.TestRecord.DeviceId = "";
                //校验更新文件
                isRes = await CheckUpdateFile();
                //读取设备信息
                if (isRes)
                {
                    // Sets the bar to the end of the checking band (20), because a cached check
                    // returns without moving the bar.
                    AllProgressValue = 20;
                    DeviceStatus = 2;
                    ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsConnectDevice");
                    // portName holds whatever OnNavigatedTo stored from the PortName parameter.
                    _m8ApiService.Start(portName);
                    LogHelper.Instance.LogInfo($"[M8][启动设备完成]");
                    isRes = await GetDeviceInfo();
                }
                //更新文件
                if (isRes)
                {
                    isRes = await UpdateFileToDevice();
                }

                //上传升级日志
                if (isRes)
                {
                    // Runs only after the device files and CRC list were written; nothing from
                    // this call feeds back into isRes.
                    await _apiService.UploadTestReport(Global.TestRecord, Global.Token);
                    LogHelper.Instance.LogInfo($"[M8][测试报告完成]");
                }

                //升级完成
                if (isRes)
                {
                    DeviceStatus = 3;
                    ProgressMsg = "";
                }
                else
                {
                    DeviceStatus = -1;
                }
                // The port is closed once the stages finish, whether they passed or failed.
                _m8ApiService.Stop();
            }
            catch (Exception ex)
            {
                DeviceStatus = -1;
                LogHelper.Instance.LogError($"[M8][升级M8设备异常]", ex);
                // The port is closed on this path too, so the next upgrade can open it again.
                _m8ApiService.Stop();
            }
            // At this point the status title already holds the success or failure wording set
            // above.
            if (string.IsNullOrEmpty(Global.TestRecord.DeviceId))
            {
                _dialogService.Show(LanguageHelper.FindLangValue("Lan_Home_TipsReconnectDevice"), "", "", "", false, 0);
            }
            else
            {
                _dialogService.Show(AllProgressTitle, "", "", "", false, 0);
            }

            // Hiding the progress last is what lets ModuleType be changed again.
            IsProgressShow = false;
        }
        #endregion

        #region 业务方法
        /// <summary>
        /// Takes the check's final result, so after one passing check, later runs skip the listing
        /// and downloads for the life of this instance and reuse the files already on disk.
        /// </summary>
        bool isCheckedUpdateFile = false;
        private async Task<bool> CheckUpdateFile()
        {
            // Progress is reset before the cache test, so a skipped check also starts the bar from
            // zero.
            IsProgressShow = true;
            DeviceStatus = 1;
            AllProgressValue = 0;
            CurrentProgressValue = 0;
            ProgressMsg = "";
            if (isCheckedUpdateFile)
            {
                return true;
            }
            bool result = false;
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

                // Lists the objects under the firmware prefix once; each CRC entry is then matched
                // against this list by exact key. A null list leaves result false.
                List<OssObjectSummary> ossObjects = await _ossService.ListObjectsAsync(bucketName, ossFwPath);
                if (ossObjects != null)
                {
                    //本地更新文件列表
                    string[] localFiles = Directory.GetFiles(localPath, "*", SearchOption.AllDirectories);
                    //下载最新CRC文件
                    string localCrcPath = Path.Combine(Global.TempPath, "M8FileCrc.crc");
                    // The list is downloaded into the temp folder first and copied into the
                    // firmware folder only on success. A failed download fails the check, so a
                    // temp copy left from an earlier run is never used.
                    result = await _ossService.DownloadFileAsync(ossFwPath + "/FileCrc.crc", localCrcPath, bucketName, null);
                    if (!result)
                    {
                        LogHelper.Instance.LogInfo($"[M8][下载CRC文件失败]");
                        return false;
                    }
                    // The firmware folder keeps its own copy, which UpdateFileToDevice later
                    // reads; the parsing below still uses the temp copy.
                    File.Copy(localCrcPath, Path.Combine(localPath, "FileCrc.crc"), true);
                    CRCFile crcFile = CRCFileHelper.GetCRCByFile(localCrcPath);
                    if (crcFile == null)
                    {
                        LogHelper.Instance.LogInfo($"[M8][读取CRC文件失败]");
                        return false;
                    }
                    // Lowered keys serve only the cleanup test; the download loop uses crc.Key in
                    // its original case.
                    List<string> crcAllFiles = crcFile.FileData.Select(x => x.Key.ToLower()).ToList();
                    //删除无用文件
                    for (int i = 0; i < localFiles.Length; i++)
                    {
                        // The CRC list itself is never deleted, though it is not one of its own
                        // entries.
                        if (localFiles[i].Contains("FileCrc.crc") == false)
                        {
                            // Turns an absolute local path into the key form, for example
                            // "\sub\a.bin", by removing the folder prefix and lowering the case.
                            // A file is kept only when its key is listed.
                            string fileKey = localFiles[i].Replace(localPath, "").ToLower();
                            if (crcAllFiles.Contains(fileKey) == false)
                            {
                                File.Delete(localFiles[i]);
                            }
                        }
                    }

                    string localFile = "";
                    //更新文件
                    int Count = crcFile.FileData.Count;
                    int index = 0;
                    foreach (var crc in crcFile.FileData)
                    {
                        index++;
                        ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Checking")} [{Count}:{index}] {crc.Key}";

                        // Keys begin with a backslash, so swapping separators gives the storage
                        // key under the prefix, e.g. \sub\a.bin becomes firmware/m8/sub/a.bin.
                        string osskey = ossFwPath + crc.Key.Replace(@"\", "/");
                        var oss = ossObjects.FirstOrDefault(x => x.Key == osskey);
                        if (oss != null)
                        {
                            // The key already starts with a separator, so it is joined to "M8" as
                            // text, giving the same layout as localPath.
                            localFile = Path.Combine(Global.BurnFileSavePath, "M8" + crc.Key);
                            // A present and matching file needs no download and counts as success;
                            // with an empty CRC list the loop never runs and result keeps the true
                            // from the list download.
                            result = true;
                            // Downloads when the file is missing or its MD5 differs from the
                            // object's ETag.
                            if (!File.Exists(localFile) || HashHelper.GetFileMD5(localFile) != oss.ETag)
                            {
                                if (File.Exists(localFile))
                                {
                                    File.Delete(localFile);
                                }
                                //下载最新更新文件
                                result = await _ossService.DownloadFileAsync(osskey, localFile, bucketName, (d) =>
                                {
                                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Downloading")} [{Count}:{index}] {crc.Key} {d:P}";
                                });
                                if (!result)
                                {
                                    LogHelper.Instance.LogInfo($"[M8][校验更新文件失败]");
                                    // Leaves the loop with result false; files downloaded so far
                                    // stay on disk and are checked again next run.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            LogHelper.Instance.LogInfo($"[M8][OSS文件不存在]{osskey}");
                            // A key missing from storage stops the loop and fails the whole check.
                            result = false;
                            break;
                        }
                        // Example: with 10 entries, after the 3rd CurrentProgressValue is 30 and
                        // AllProgressValue is 6, filling the 0–20 band.
                        CurrentProgressValue = ((double)index / Count) * 100;
                        AllProgressValue = CurrentProgressValue * 0.2;
                        await Task.Delay(1);
                    }

                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("[M8][校验本地更新文件异常]", ex);
                result = false;
            }

            // Only a passing check is cached; after a failure the next run repeats the whole
            // check.
            isCheckedUpdateFile = result;
            if (result)
            {
                LogHelper.Instance.LogInfo($"[M8][校验更新文件完成]");
            }
            return result;
        }

        /// <summary>
        /// Reset(false) yields the device id; a null or empty id fails the step without reading
        /// records. The suffix tags the id for the report uploaded later.
        /// </summary>
        private async Task<bool> GetDeviceInfo()
        {
            bool result = false;
            ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsObtainDeviceInfo");
            //获取测试记录条码
            string deviceId = await _m8ApiService.Reset(false);
            if (string.IsNullOrEmpty(deviceId))
            {
                LogHelper.Instance.LogInfo($"[M8][设备信息获取失败]");
            }
            else
            {
                Global.TestRecord.DeviceId = deviceId + "-[M8]";
                Global.TestRecord.Records = await _m8ApiService.ReadTestRecord();
                LogHelper.Instance.LogInfo($"[M8][设备信息获取完成]");
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Set by OnNavigatedTo and read by OnUpgradeSys when it opens the port.
        /// </summary>
        string portName = "";
        /// <summary>
        /// Compares the local CRC list from CheckUpdateFile with the one read from the device and
        /// sends only the differing files. It then writes the local list to the device, clears its
        /// test records and resets it.
        /// </summary>
        private async Task<bool> UpdateFileToDevice()
        {
            bool result = false;

            //读取本地CRC
            string localCrcPath = Path.Combine(Global.BurnFileSavePath, "M8", "FileCrc.crc");
            // This copy was placed here by CheckUpdateFile, which must have passed first.
            CRCFile localCrcFile = CRCFileHelper.GetCRCByFile(localCrcPath);

            //读取设备CRC
            ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsReadDeviceCRCFile");
            CRCFile deviceCrcFile = await _m8ApiService.ReadCRCFile((d) =>
            {
                CurrentProgressValue = d;
                // Reading the device list fills the 20–30 band: at d = 50, AllProgressValue is 25.
                AllProgressValue = 20 + CurrentProgressValue * 0.1;
            });
            AllProgressValue = 30;
            //比较CRC
            Dictionary<string, CrcFileMode> updateFiles = new Dictionary<string, CrcFileMode>();
            // If the device list can't be read, every local entry except \sys.bin is sent as
            // Update, giving the device a full copy.
            if (deviceCrcFile == null || deviceCrcFile.FileData == null)
            {
                LogHelper.Instance.LogInfo($"[M8][读取设备CRC文件失败]，开始全量更新");

                foreach (var item in localCrcFile.FileData.Keys)
                {
                    if (item != $@"\sys.bin")
                    {
                        updateFiles.Add(item, CrcFileMode.Update);
                    }
                }
            }
            else
            {
                LogHelper.Instance.LogInfo($"[M8][CRC文件信息]，设备：{deviceCrcFile.CRCInfo}, 本地：{localCrcFile.CRCInfo}");

                // The helper's result gives a mode per key; only Update and Delete are acted on
                // below.
                updateFiles = CRCFileHelper.CompareCRCFile(deviceCrcFile, localCrcFile);

                LogHelper.Instance.LogInfo($"[M8][比较CRC文件完成]，数量：{updateFiles.Count}");
            }

            // With nothing to send, the CRC upload and test record deletion are skipped, but the
            // device is still reset below.
            if (updateFiles.Count == 0)
            {
                //跳过文件更新
                CurrentProgressValue = 100;
                AllProgressValue = 100;
                result = true;
            }
            else
            {
                //进行文件更新
                int updateErrorCount = 0;
                int Count = updateFiles.Count;
                string localFile = "";

                // Each pass takes the i-th key; on failure i is stepped back so the same key is
                // tried again.
                for (int i = 0; i < Count; i++)
                {
                    CurrentProgressValue = 0;
                    var item = updateFiles.Keys.ToList()[i];
                    localFile = Path.Combine(Global.BurnFileSavePath, "M8" + item);

                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} [{Count}:{i + 1}] {item}";

                    //更新文件
                    if (item != $@"\sys.bin")
                    {
                        switch (updateFiles[item])
                        {
                            case CrcFileMode.Update:
                                result = await _m8ApiService.UpdateFile(item, localFile, (d) =>
                                {
                                    CurrentProgressValue = d;
                                });
                                break;

                            case CrcFileMode.Delete:
                                result = await _m8ApiService.DeleteFile(item);
                                break;
                        }

                        if (!result)
                        {
                            // updateErrorCount is reset on each success, so it counts failures in
                            // a row, all of one file. The fifth one stops the loop with result
                            // false.
                            if (++updateErrorCount >= 5)
                            {
                                LogHelper.Instance.LogError($"[M8][更新失败超五次]{item}");
                                break;
                            }
                            else
                            {
                                i--;
                                continue;
                            }
                        }
                        else
                        {
                            updateErrorCount = 0;
                            //进度
                            CurrentProgressValue = 100;
                            // Transfer fills the 30–90 band: with Count 10, after i = 4 the bar is
                            // 30 + 5/10 × 60 = 60.
                            AllProgressValue = 30 + (i + 1.0) / Count * 100 * 0.6;

                            if (updateFiles[item] == CrcFileMode.Delete)
                            {
                                //删除文件反馈过快 需要等待
                                Random rd = new Random();
                                // Waits 100–700 ms, since Next(1, 8) returns 1 to 7.
                                await Task.Delay(rd.Next(1, 8) * 100);
                            }
                        }
                    }
                    else
                    {
                        // \sys.bin 不发送，跳过不算失败
                        result = true;
                    }
                }

                // A finished loop always leaves result true, because a failure either retries or
                // breaks; a break leaves it false and skips the rest.
                if (result)
                {
                    LogHelper.Instance.LogInfo($"[M8][更新文件完成]");

                    ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsUpdateCRCFile");
                    // The CRC list is written after all files, so the device's list describes
                    // files it now has; this fills the 90–100 band.
                    result = await _m8ApiService.UpdateCRCFile(localCrcPath, (d) =>
                    {
                        CurrentProgressValue = d;
                        AllProgressValue = 90 + CurrentProgressValue * 0.1;
                    });
                }
                if (result)
                {
                    LogHelper.Instance.LogInfo($"[M8]更新CRC文件完成");
                    result = await _m8ApiService.DeleteTestRecord();
                }
            }
            // The device is reset only after the whole step succeeded; the value Reset returns is
            // not used here.
            if (result)
            {
                await _m8ApiService.Reset(true);
            }
            return result;
        }

        #endregion

        #region  导航
        /// <summary>
        /// Empties the status title and stores the port for the next upgrade; the file-check cache
        /// is left as it is.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            this.DeviceStatus = 0;
            this.portName = navigationContext.Parameters.GetValue<string>("PortName");
        }

        /// <summary>
        /// Returning true lets Prism reuse this instance for each navigation to the view, so
        /// isCheckedUpdateFile and portName carry over.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }


        #endregion
    }
}
