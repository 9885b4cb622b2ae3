/*
 * Runs an M9 firmware upgrade from one command. After the user confirms, it syncs a local firmware
 * folder with an OSS listing and checksum list, connects to the device and reads its serial and
 * test records, then pushes the changed files and the checksum list. After that it uploads a test
 * report and shows a result dialog. Each step runs only if the previous one returned true, chained
 * through one flag. The steps share Global.TestRecord, the bound progress properties and a cached
 * "files checked" flag. Overall progress runs from 0 to 20 during the file check and from 20 to
 * 100 during the device update.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Base.Events;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Services.M9;
using RALNOVIA.UpdateAssistant.Styles.Langs;
using Aliyun.OSS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Input;
using System.Windows;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.ViewModels
{
    class HomeM9ViewModel : RALNOVIAViewBase, INavigationAware
    {
        private readonly ApiService _apiService;
        private readonly M9ApiService _m9ApiService;
        private readonly OssService _ossService;
        private readonly ClientDialogService _dialogService;

        /// <summary>
        /// Codes used here: 0 idle (set on navigation), 1 checking files, 2 updating the device, 3
        /// success and -1 failure. A real change re-raises AllProgressTitle so the bound title
        /// follows the status.
        /// </summary>
        private int _deviceStatus;
        public int DeviceStatus
        {
            get { return _deviceStatus; }
            set
            {
                if (SetProperty(ref _deviceStatus, value))
                {
                    this.RaisePropertyChanged(nameof(AllProgressTitle));
                }
            }
        }

        /// <summary>
        /// 总进度标题
        /// </summary>
        public string AllProgressTitle
        {
            // Maps DeviceStatus to a localized string. Status 0 and any unlisted code give an
            // empty title. The title is computed on each read rather than stored, so a language
            // change only needs a new notification.
            get
            {
                string value = "";
                switch (DeviceStatus)
                {
                    case -1:
                        value = LanguageHelper.FindLangValue("Lan_Home_UpgradeFailed");
                        break;
                    case 1:
                        value = LanguageHelper.FindLangValue("Lan_Home_VerifyingUpdatedFiles");
                        break;
                    case 2:
                        value = LanguageHelper.FindLangValue("Lan_Home_UpgradeFiles");
                        break;
                    case 3:
                        value = LanguageHelper.FindLangValue("Lan_Home_UpgradeSuccess");
                        break;

                }
                return value;
            }
        }

        private string _progressMsg;
        /// <summary>
        /// 进度提示消息
        /// </summary>
        public string ProgressMsg
        {
            get { return _progressMsg; }
            set { SetProperty(ref _progressMsg, value); }
        }

        /// <summary>
        /// Scaled 0–100: the file check fills 0–20 and the device update fills 20–100.
        /// </summary>
        private double _allProgressValue;
        /// <summary>
        /// 总进度
        /// </summary>
        public double AllProgressValue
        {
            get { return _allProgressValue; }
            set { SetProperty(ref _allProgressValue, value); }
        }

        /// <summary>
        /// Per-step progress from 0 to 100, reset at the start of each checked or pushed file.
        /// </summary>
        private double _currentProgressValue;
        /// <summary>
        /// 当前进度
        /// </summary>
        public double CurrentProgressValue
        {
            get { return _currentProgressValue; }
            set { SetProperty(ref _currentProgressValue, value); }
        }

        /// <summary>
        /// Set true at the start of CheckUpdateFile and false at the end of OnUpgradeSys. While it
        /// is true, ModuleType ignores assignments.
        /// </summary>
        private bool _isProgressShow;
        /// <summary>
        /// 进度是否显示
        /// </summary>
        public bool IsProgressShow
        {
            get { return _isProgressShow; }
            set { SetProperty(ref _isProgressShow, value); }
        }

        private int _moduleType;
        public int ModuleType
        {
            get { return _moduleType; }
            set
            {
                // Assignments made during an upgrade are dropped without notice, so the module
                // type cannot change mid-run.
                if (IsProgressShow)
                {
                    return;
                }
                else
                {
                    SetProperty(ref _moduleType, value);
                }
            }
        }

        /// <summary>
        /// Holds the result of the last CheckUpdateFile. Once true, later upgrades on this instance
        /// skip the OSS sync. It also decides which final dialog is shown.
        /// </summary>
        bool isCheckedUpdateFile;

        public HomeM9ViewModel(ApiService apiService, M9ApiService m9ApiService, OssService ossService, ClientDialogService dialogService)
        {
            _apiService = apiService;
            _m9ApiService = m9ApiService;
            _ossService = ossService;
            _dialogService = dialogService;

            // Subscribes to a static event so the title is re-localized whenever the language
            // changes.
            LanguageHelper.LanguageChanged += LanguageChanged;
        }

        private void LanguageChanged(object sender, bool e)
        {
            this.RaisePropertyChanged(nameof(AllProgressTitle));
        }       

        /// <summary>
        /// 更新系统(固件)
        /// </summary>
        public ICommand UpgradeSysCommand => new DelegateCommand<object>(OnUpgradeSys);

        /// <summary>
        /// The steps run in order: check files, connect and read the device, push files, upload the
        /// report. Each step runs only while isRes is still true. Exceptions from any step are
        /// caught below, so the final dialog and the progress reset always run.
        /// </summary>
        private async void OnUpgradeSys(object obj)
        {
            //更新之前提示
            bool isRes = _dialogService.Show(LanguageHelper.FindLangValue("LanTipsIsUpdateM9FW"), "", "", "", false, (int)ClientDialogEnum.Tips);
            // Declining the prompt returns before any state changes, so neither the progress panel
            // nor a result dialog appears.
            if (!isRes)
            {
                return;
            }

            try
            {
                //开始升级前清空DeviceId
                Global.TestRecord.DeviceId = "";

                //校验更新文件
                isRes = await CheckUpdateFile();
 
                if (isRes)
                {
                    //开启设备
                    AllProgressValue = 20;
                    DeviceStatus = 2;
                    ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsConnectDevice");
                    //初始化M9设备
                    _m9ApiService.Start();
                    //获取设备信息
                    LogHelper.Instance.LogInfo("[M9][启动设备完成]");
                    isRes = await GetDeviceInfo();
                }

                if (isRes)
                {
                    //更新文件
                    isRes = await UpdateFileToDevice();
                }

                if (isRes)
                {
                    //上传测试结果
                    await _apiService.UploadTestReport(Global.TestRecord, Global.Token);
                    LogHelper.Instance.LogInfo("[M9][测试报告完成]");
                }

                if (isRes)
                {
                    //更新成功
                    DeviceStatus = 3;
                    ProgressMsg = "";
                }
                else
                {
                    //更新失败
                    DeviceStatus = -1;
                }
            }
            catch (Exception ex)
            {
                // A throw from any step ends as a failure, like a step returning false.
                DeviceStatus = -1; //更新失败
                LogHelper.Instance.LogError("[M9][升级M9设备失败]", ex);
            }

            //弹窗提示: 文件校验未通过时不提示重连设备
            if (isCheckedUpdateFile && string.IsNullOrEmpty(Global.TestRecord.DeviceId))
            {
                _dialogService.Show(LanguageHelper.FindLangValue("Lan_Home_TipsReconnectDevice"), "", "", "", false, (int)ClientDialogEnum.Error);
            }
            else
            {
                // Dialog type 0 is used only on success; otherwise the error type is used.
                _dialogService.Show(AllProgressTitle, "", "", "", false, DeviceStatus == 3 ? 0 : (int)ClientDialogEnum.Error);
            }

            // Hiding progress last also lets ModuleType accept changes again.
            IsProgressShow = false;
        }

        /// <summary>
        /// 检验更新文件(下载更新文件)
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckUpdateFile()
        {
            // The progress reset happens even when the cached result lets the check return at
            // once.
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

            // Object keys are formed by appending each checksum-list key to this prefix.
            string ossFwPath = "firmware/m9";
            string bucketName = "mx-cn-sz";

            // The local mirror folder; entries in the checksum list map to paths under it.
            string localPath = Path.Combine(Global.BurnFileSavePath, "M9");
            if (!Directory.Exists(localPath))
            {
                Directory.CreateDirectory(localPath);
            }

            try
            {
                //检测更新文件
                ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsCheckUpdateFiles");

                //检测OSS最新文件
                List<OssObjectSummary> ossObjects = await _ossService.ListObjectsAsync(bucketName, ossFwPath);

                //遍历本地文件，删除文件名不符合的
                if (ossObjects != null)
                {
                    // Files are listed before the checksum list is copied in; any local
                    // FileCrc.crc is excluded from the deletion pass below.
                    string[] localFiles = Directory.GetFiles(localPath, "*", System.IO.SearchOption.AllDirectories);
                    string localCrcPath = Path.Combine(Global.TempPath, "M9FileCrc.crc");

                    // The checksum list is downloaded to a temp path first and copied into the
                    // firmware folder only if the download succeeded. A failed download fails the
                    // check, so an earlier temp copy is never used.
                    result = await _ossService.DownloadFileAsync(ossFwPath + "/FileCrc.crc", localCrcPath, bucketName);
                    if (!result)
                    {
                        LogHelper.Instance.LogInfo("[M9][下载CRC文件失败]");
                        return false;
                    }
                    File.Copy(localCrcPath, Path.Combine(localPath, "FileCrc.crc"), true);

                    //读取OSS中的CRC文件
                    var crcFile = CRCFileHelper.GetCRCByFile(localCrcPath);
                    if (crcFile == null)
                    {
                        LogHelper.Instance.LogInfo("[M9][读取CRC文件失败]");
                        return false;
                    }
                    // Keys are lowercased so the match below ignores case.
                    List<string> crcKeys = crcFile.FileData.Select(x => x.Key.ToLower()).ToList();

                    for (int i = 0; i < localFiles.Length; i++)
                    {
                        if (!localFiles[i].Contains("FileCrc.crc"))
                        {
                            // A local file is kept only if its path relative to the local folder
                            // is a listed key.
                            string relativePath = localFiles[i].Replace(localPath, "").ToLower();
                            var isHave = crcKeys.Contains(relativePath);
                            if (!isHave)
                            {
                                File.Delete(localFiles[i]);
                            }
                        }
                    }

                    string burnFilePath = ""; //升级文件路径
                    //遍历OSS文件，更新本地文件
                    int Count = crcFile.FileData.Count;
                    int index = 0;
                    foreach (var item in crcFile.FileData)
                    {
                        index++;
                        ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Checking")} [{Count}:{index}] {item.Key}";
                        // Example: key "\res\a.bin" becomes "firmware/m9/res/a.bin", which must
                        // match a listed object exactly.
                        string osskey = ossFwPath + item.Key.Replace("\\", "/");
                        var ossFile = ossObjects.FirstOrDefault(x => x.Key == osskey);//找oss文件
                        if (ossFile != null)
                        {
                            // This resolves to the same place as localPath plus the key.
                            burnFilePath = Path.Combine(Global.BurnFileSavePath, "M9" + item.Key);
                            // A found object counts as success unless its download then fails.
                            result = true;
                            // The download is skipped when the local file's MD5, as HashHelper
                            // returns it, equals the object's ETag.
                            if (File.Exists(burnFilePath) && HashHelper.GetFileMD5(burnFilePath) == ossFile.ETag)
                            {
                                //不需要下载
                            }
                            else
                            {
                                // A stale or mismatched copy is removed before it is downloaded
                                // again.
                                if (File.Exists(burnFilePath))
                                {
                                    File.Delete(burnFilePath);
                                }

                                result = await _ossService.DownloadFileAsync(osskey, burnFilePath, bucketName, (d) =>
                                {
                                    // The callback fraction is formatted with "P" as a percentage
                                    // next to the file counter.
                                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Downloading")} [{Count}:{index}] {item.Key} {d.ToString("P")}";
                                });
                                if (!result)
                                {
                                    LogHelper.Instance.LogInfo("[M9][校验更新文件失败]");
                                    break;
                                }
                            }
                            // Example: file 3 of 10 gives a current bar of 30 and an overall bar
                            // of 6 (30 × 0.2).
                            CurrentProgressValue = (double)index / Count * 100;
                            AllProgressValue = CurrentProgressValue * 0.2;
                            await Task.Delay(1);
                        }
                        else
                        {
                            //oss上没有该文件
                            LogHelper.Instance.LogInfo("[M9][OSS文件不存在]" + osskey);
                            result = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("[M9]校验M9本地更新文件", ex);
                result = false;
            }

            // Only success is cached; any failure makes the next upgrade redo the full sync.
            isCheckedUpdateFile = result;

            if (result)
            {
                LogHelper.Instance.LogInfo("[M9][校验更新文件完成]");
            }

            return result;
        }

        /// <summary>
        /// 获取设备信息
        /// </summary>
        /// <returns></returns>
        private async Task<bool> GetDeviceInfo()
        {
            bool result = false;
            ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsObtainDeviceInfo");
            // Reset returns the device serial; an empty or null value is treated as no device.
            string sn = await _m9ApiService.Reset();
            if (!string.IsNullOrEmpty(sn))
            {
                // The suffix marks the record as coming from an M9.
                Global.TestRecord.DeviceId = sn + "-[M9]";
                Global.TestRecord.Records = await _m9ApiService.ReadTestRecord();

                LogHelper.Instance.LogInfo("[M9][设备信息获取完成]");
                result = true;
            }
            else
            {
                LogHelper.Instance.LogInfo("[M9][设备信息获取失败]");
            }

            return result;
        }

        /// <summary>
        /// 更新文件
        /// </summary>
        /// <returns></returns>
        private async Task<bool> UpdateFileToDevice()
        {
            bool result = false;
            // This is the copy placed by CheckUpdateFile. The same file is pushed to the device
            // after a successful update.
            string localCrcPath = Path.Combine(Global.BurnFileSavePath, "M9", "FileCrc.crc");
            var localCrcFile = CRCFileHelper.GetCRCByFile(localCrcPath);

            //读取设备CRC文件
            ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsReadDeviceCRCFile");
            var deviceCrcFile = await _m9ApiService.ReadCRCFile();
            Dictionary<string, CrcFileMode> update = new Dictionary<string, CrcFileMode> { };

            // If the device's list cannot be read, every local entry is pushed as an update.
            if (deviceCrcFile == null || deviceCrcFile.FileData == null)
            {
                LogHelper.Instance.LogInfo("[M9][读取设备CRC文件失败]，开始全量更新");
                foreach (string f in localCrcFile.FileData.Keys)
                {
                    // sys.bin is left out of the full update.
                    if (f == "\\sys.bin")
                    {
                        continue;
                    }
                    update.Add(f, CrcFileMode.Update);
                }
            }
            else
            {
                LogHelper.Instance.LogInfo($"[M9][CRC文件信息]，设备：{deviceCrcFile.CRCInfo}, 本地：{localCrcFile.CRCInfo}");
                // The comparison yields a map from file key to the action needed, either Update or
                // Delete.
                update = CRCFileHelper.CompareCRCFile(deviceCrcFile, localCrcFile);
                LogHelper.Instance.LogInfo($"[M9][比较CRC文件完成]，数量：{update.Count}");
            }
            // When nothing differs, both bars go to 100 and the step succeeds without rewriting
            // the device's checksum list.
            if(update.Count == 0)
            {
                CurrentProgressValue = 100;
                AllProgressValue = 100;
                result = true;
            }
            else
            {
                int updateErrorCount = 0; //更新失败次数
                int Count = update.Count;
                string burnFilePath = "";
                for (int i = 0; i < Count; i++)
                {
                    CurrentProgressValue = 0;
                    // The key is taken by position in the dictionary's key order, so after i-- the
                    // same key is fetched again.
                    string filePath = update.Keys.ToList()[i];
                    // This is the same path the file was downloaded to during the check.
                    burnFilePath = Path.Combine(Global.BurnFileSavePath, "M9" + filePath);
                    ProgressMsg = $"{LanguageHelper.FindLangValue("Lan_Home_Updating")} [{Count}:{(i + 1)}] {filePath}";

                    // sys.bin is not pushed here; skipping it counts as done.
                    if (filePath == "\\sys.bin")
                    {
                        // The skipped file does not advance AllProgressValue.
                        result = true;
                        continue; //跳过sys.bin文件
                    }

                    switch (update[filePath])
                    {
                        case CrcFileMode.Update:
                            // For Update, the service callback drives the per-file bar.
                            result = await _m9ApiService.UpdateFile(filePath, burnFilePath, (d) =>
                            {
                                CurrentProgressValue = d;
                            });
                            break;
                        case CrcFileMode.Delete:
                            //删除的时候模拟下进度
                            Random random = new Random();
                            CurrentProgressValue = random.Next(10, 30);
                            result = await _m9ApiService.DeleteFile(filePath);
                            CurrentProgressValue = random.Next(60, 90);
                            await Task.Delay(100);
                            break;
                    }

                    // After a failure, i-- and the loop's i++ retry the same file. The counter
                    // resets on every success, so it counts consecutive failures of one file. The
                    // fifth one ends the loop with result false.
                    if (!result)
                    {
                        updateErrorCount++; //更新失败次数
                        if (updateErrorCount >= 5)
                        {
                            LogHelper.Instance.LogError("[M9][更新失败超五次]" + filePath);
                            break;
                        }
                        i--; //更新失败继续重新更新
                    }
                    else
                    {
                        updateErrorCount = 0; //记录清零
                        CurrentProgressValue = 100;
                        // Example: with 4 files, finishing i = 1 gives 20 + 2/4 × 100 × 0.8 = 60;
                        // the last file gives 100.
                        AllProgressValue = 20 + (double)(i + 1) / Count * 100 * 0.8;
                    }
                }

                LogHelper.Instance.LogInfo("[M9][更新文件完成]");

                // The checksum list is sent only if the loop ended on success; a break after five
                // failures skips it.
                if (result)
                {
                    ProgressMsg = LanguageHelper.FindLangValue("Lan_Home_TipsUpdateCRCFile");
                    //更新crc
                    result = await _m9ApiService.UpdateCRCFile(localCrcPath);
                }
            }
            
            return result;
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // Resetting to 0 clears the title each time the view is shown.
            DeviceStatus = 0;
        }

        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            // Returning true lets Prism reuse this instance, so the cached check result survives
            // navigation.
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {

        }
    }
}
