/*
 * Watches USB changes and, for a connected device of a known kind, navigates the device content
 * region to the matching home view, passing the M8 view its device and port names. Connection
 * state lives in IsConnected and DriverConnectType, and isOpenView blocks repeated navigation
 * until a disconnect of a known kind arrives. USB changes are ignored while M3DeviceUpdatingEvent
 * reports an M3 update. A second command writes a batch file that starts an external tool, then
 * shuts the application down.
 */
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Base.Api;
using RALNOVIA.UpdateAssistant.Base.Events;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Styles.Langs;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace RALNOVIA.UpdateAssistant.Modules.ModuleHome.ViewModels
{
    internal class HomeViewModel : RALNOVIAViewBase
    {
        #region 字段
        private readonly UsbService _usbService;
        private readonly IRegionManager _regionManager;
        private readonly IEventAggregator _eventAggregator;
        private readonly ClientDialogService _dialogService;
        #endregion

        #region 属性
        private bool _isConnected;
        public bool IsConnected
        {
            get { return _isConnected; }
            set { SetProperty(ref _isConnected, value); }
        }
        /// <summary>
        /// -1 no device, 0 for the None kinds, 1 ready, 2 for the Bad kinds. Each real change
        /// publishes DeviceConnectEvent with true for every state except 1.
        /// </summary>
        private int _driverConnectType = -1;
        public int DriverConnectType
        {
            get { return _driverConnectType; }
            set
            {
                if (SetProperty(ref _driverConnectType, value))
                {
                    _eventAggregator.GetEvent<DeviceConnectEvent>().Publish(value != 1);
                }
            }
        }
        #endregion

        #region 构造函数
        public HomeViewModel(UsbService usbService, IRegionManager regionManager, IEventAggregator eventAggregator, ClientDialogService dialogService)
        {
            _usbService = usbService;
            _regionManager = regionManager;
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<M3DeviceUpdatingEvent>().Subscribe(OnM3DeviceUpdating);
            // Later changes arrive through this handler; OnLoaded calls it directly for the device
            // present at start.
            _usbService.USBChangedEvent += OnUSBChanged;
            _dialogService = dialogService;
        }

        private void OnM3DeviceUpdating(bool isUpdating)
        {
            isM3Updating = isUpdating;
        }
        #endregion

        #region 命令接口
        public ICommand LoadedCommand
        {
            get => new DelegateCommand<object>(OnLoaded);
        }

        #endregion

        #region 事件方法
        private void OnLoaded(object obj)
        {
            // Clears the auto-run flag that OnInstallDriver sets before shutting down.
            RegistryHelper.SetAutoRun(false);
            // Skips the initial poll when a USB event has already connected a device.
            if (IsConnected)
            {
                return;
            }
            UsbDeviceInfo info = _usbService.LoadedUsbDevice();
            OnUSBChanged(info);
        }
        bool isM3Updating = false;
        bool isOpenView = false;
        private void OnUSBChanged(UsbDeviceInfo deviceInfo)
        {
            // Every change is dropped during an M3 update, disconnects included, so the view is
            // not switched away mid-update.
            if (isM3Updating) { return; }

            var type = deviceInfo.DeviceType;
            // An Unknown type leaves IsConnected as it was, so the branches below act on the
            // earlier state.
            if (type != DeviceType.Unknown)
            {
                IsConnected = deviceInfo.IsConnected;
            }

            if (IsConnected && isOpenView == false)
            {
                try
                {
                    // Bad and None kinds show as not connected but leave isOpenView unchanged.
                    if (type == DeviceType.M3Bad || type == DeviceType.M8Bad || type == DeviceType.M9Bad)
                    {
                        IsConnected = false;
                        DriverConnectType = 2;
                        return;
                    }
                    else if (type == DeviceType.M3None || type == DeviceType.M8None || type == DeviceType.M9None)
                    {
                        IsConnected = false;//设备可能直接断电
                        DriverConnectType = 0;
                        return;
                    }
                    DriverConnectType = 1;
                    // Navigation goes through the dispatcher so region changes run on the UI
                    // thread, whatever thread raised the USB event.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        switch (type)
                        {
                            case DeviceType.M3:
                                isOpenView = true;
                                _regionManager.RequestNavigate(RegionNames.NavDeviceHomeContent, ControlNames.ViewHomeM3);
                                break;
                            case DeviceType.M8:
                                isOpenView = true;
                                NavigationParameters navigationParameters = new NavigationParameters();
                                navigationParameters.Add("DeviceName", deviceInfo.DeviceName);
                                // A null port name is passed as an empty string, which
                                // HomeM8ViewModel stores as portName.
                                navigationParameters.Add("PortName", deviceInfo.PortName ?? "");
                                _regionManager.RequestNavigate(RegionNames.NavDeviceHomeContent, ControlNames.ViewHomeM8, navigationParameters);
                                break;
                            case DeviceType.M9:
                                isOpenView = true;
                                _regionManager.RequestNavigate(RegionNames.NavDeviceHomeContent, ControlNames.ViewHomeM9);
                                break;
                            default:
                                break;
                        }
                    });
                }
                catch (Exception)
                {
                }
            }
            else if (!IsConnected)
            {
                // Only a disconnect of M3, M8 or M9 allows navigation again; Bad, None and Unknown
                // kinds leave isOpenView set.
                if (type == DeviceType.M3 || type == DeviceType.M8 || type == DeviceType.M9)
                {
                    isOpenView = false;
                }
                DriverConnectType = -1;
            }
        }

        public ICommand InstallDriverCommand
        {
            get => new DelegateCommand<object>(OnInstallDriver);
        }
        private void OnInstallDriver(object obj)
        {
            var isRes = _dialogService.Show(LanguageHelper.FindLangValue("Lan_Home_TipsIsUpgradeDevice"), "", "", "", false, (int)ClientDialogEnum.Tips);
            if (isRes)
            {
                // Sets the auto-run flag that OnLoaded clears again on the next load.
                RegistryHelper.SetAutoRun(true);
                var batchFile = Path.Combine(Global.AppPath, "RunSelfUpdateTool.bat");
                if (File.Exists(batchFile))
                {
                    File.Delete(batchFile);
                }
                using (var writer = new StreamWriter(batchFile))
                {
                    var toolPath = Path.Combine(Global.AppPath, Global.UpdateToolExeName);
                    // The empty quoted pair is the window title for start, so the quoted tool path
                    // is read as the program, with D as its argument.
                    writer.WriteLine($@"start """" ""{toolPath}"" D");
                }
                // The batch file runs hidden and the app shuts down at once, without waiting for
                // the tool.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(batchFile) { WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden });
                Application.Current.Shutdown();
            }
        }
        #endregion
    }
}
