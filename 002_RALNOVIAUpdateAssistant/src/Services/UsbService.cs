/*
 * Detects M3, M8 and M9 devices by watching Windows Plug and Play entities through WMI. UsbBase
 * starts the creation and deletion event watchers. UsbService registers its handlers in its
 * constructor, turns each event's entity into a UsbDeviceInfo through GetDeviceInfo and raises
 * USBChangedEvent with IsConnected set. LoadedUsbDevice and FindOkUsbDevice query the current
 * entities directly, using similar vendor/product ID and name rules.
 */
using CyUSB;
using System;
using System.Linq;
using System.Management;
using DeviceType = RALNOVIA.UpdateAssistant.Base.DeviceType;
using RALNOVIA.UpdateAssistant.Helpers;

namespace RALNOVIA.UpdateAssistant.Services
{
    internal class UsbBase
    {
        /// <summary>
        /// Each watcher is null until it is started and again after RemoveUSBEventWatcher.
        /// </summary>
        private ManagementEventWatcher insertWatcher;
        private ManagementEventWatcher removeWatcher;

        /// <summary>
        /// withinInterval is the WMI polling interval, so an event can arrive up to that long after
        /// the change. Either handler may be null to skip that watcher.
        /// </summary>
        public bool AddUSBEventWatcher(EventArrivedEventHandler usbInsertHandler, EventArrivedEventHandler usbRemoveHandler, TimeSpan withinInterval)
        {
            try
            {
                ManagementScope scope = new ManagementScope("root\\CIMV2");
                scope.Options.EnablePrivileges = true;

                if (usbInsertHandler != null)
                {
                    // Events fire for every Plug and Play entity, not only USB devices; the
                    // handlers do the sorting.
                    WqlEventQuery insertQuery = new WqlEventQuery("__InstanceCreationEvent", withinInterval, "TargetInstance isa 'Win32_PnPEntity'");
                    insertWatcher = new ManagementEventWatcher(scope, insertQuery);
                    insertWatcher.EventArrived += usbInsertHandler;
                    insertWatcher.Start();
                }
                if (usbRemoveHandler != null)
                {
                    WqlEventQuery removeQuery = new WqlEventQuery("__InstanceDeletionEvent", withinInterval, "TargetInstance isa 'Win32_PnPEntity'");
                    removeWatcher = new ManagementEventWatcher(scope, removeQuery);
                    removeWatcher.EventArrived += usbRemoveHandler;
                    removeWatcher.Start();
                }
                return true;
            }
            catch (Exception)
            {
                // A failure stops any watcher that already started, so none is left running.
                RemoveUSBEventWatcher();
                return false;
            }
        }
        public void RemoveUSBEventWatcher()
        {
            try
            {
                if (insertWatcher != null)
                {
                    insertWatcher.Stop();
                    insertWatcher.Dispose();
                    insertWatcher = null;
                }
                if (removeWatcher != null)
                {
                    removeWatcher.Stop();
                    removeWatcher.Dispose();
                    removeWatcher = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }

    internal class UsbService
    {
        private UsbBase _usbWatcher;

        /// <summary>
        /// Raised on the WMI watcher's thread once per entity creation or deletion, including
        /// entities that match no known device.
        /// </summary>
        public event Action<UsbDeviceInfo> USBChangedEvent;

        public UsbService()
        {
            _usbWatcher = new UsbBase();
            // Polls every second. If setup fails, USBChangedEvent never fires.
            _usbWatcher.AddUSBEventWatcher(USBInsertEventHandler, USBRemoveEventHandler, new TimeSpan(0,0,1));
        }

        private void USBRemoveEventHandler(object sender, EventArrivedEventArgs e)
        {
            // A removal event reports the device's type with IsConnected false.
            var deviceInfo = GetEventDeviceInfo(e);
            deviceInfo.IsConnected = false;
            USBChangedEvent?.Invoke(deviceInfo);
        }

        private void USBInsertEventHandler(object sender, EventArrivedEventArgs e)
        {
            var deviceInfo = GetEventDeviceInfo(e);
            deviceInfo.IsConnected = true;
            USBChangedEvent?.Invoke(deviceInfo);
        }

        private UsbDeviceInfo GetEventDeviceInfo(EventArrivedEventArgs e)
        {
            var deviceInfo = new UsbDeviceInfo();
            try
            {
                // TargetInstance holds the created or deleted entity. Errors are logged and give
                // an info with the default DeviceType.
                using (var obj = e.NewEvent["TargetInstance"] as ManagementBaseObject)
                {
                    if (obj.ClassPath.ClassName == "Win32_PnPEntity")
                    {
                        deviceInfo = GetDeviceInfo(obj);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("检查USB设备类型", ex);
            }
            return deviceInfo;
        }

        public UsbDeviceInfo LoadedUsbDevice()
        {
            // Returns the first OK entity classified as M8, M9 or M3, with IsConnected true. If
            // none matches, the info of the last entity examined is returned with IsConnected
            // false.
            var deviceInfo = new UsbDeviceInfo();
            try
            {
                var queryStr = "SELECT * FROM Win32_PnPEntity WHERE Status LIKE '%OK%'";
                using ManagementObjectSearcher mos = new ManagementObjectSearcher(queryStr);
                using var objs = mos.Get();
                foreach (var obj in objs)
                {
                    deviceInfo = GetDeviceInfo(obj);
                    if (deviceInfo.DeviceType == DeviceType.M8 || deviceInfo.DeviceType == DeviceType.M9 || deviceInfo.DeviceType == DeviceType.M3)
                    {
                        deviceInfo.IsConnected = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("加载设备驱动异常", ex);
            }
            return deviceInfo;
        }

        private UsbDeviceInfo GetDeviceInfo(ManagementBaseObject mo)
        {
            var deviceInfo = new UsbDeviceInfo();
            var deviceId = string.Format("{0}", mo["DeviceID"]);
            var status = string.Format("{0}", mo["Status"]);
            var deviceName = string.Format("{0}", mo["Name"]).ToLower();
            // Devices are classified by vendor/product ID substrings in DeviceID. A matching ID
            // whose name lacks the expected driver name becomes a None type, and a correctly named
            // device whose status lacks "OK" becomes a Bad type.
            if (!string.IsNullOrEmpty(deviceId))
            {
                if (deviceId.Contains("VID_04B4&PID_1004"))
                {
                    if (!deviceName.Contains("cypress"))
                    {
                        deviceInfo.DeviceType = DeviceType.M9None;
                    }
                    else if (status.Contains("OK"))
                    {
                        deviceInfo.DeviceType = DeviceType.M9;
                    }
                    else
                    {
                        deviceInfo.DeviceType = DeviceType.M9Bad;
                    }
                }
                // This M3 ID is accepted without any name or status check.
                if (deviceId.Contains("VID_2207&PID_350B"))
                {
                    deviceInfo.DeviceType = DeviceType.M3;
                }
                if (deviceId.Contains("VID_2207&PID_0006"))
                {
                    if (!deviceName.Contains("android adb"))
                    {
                        deviceInfo.DeviceType = DeviceType.M3None;
                    }
                    else if (status.Contains("OK"))
                    {
                        deviceInfo.DeviceType = DeviceType.M3;
                    }
                    else
                    {
                        deviceInfo.DeviceType = DeviceType.M3Bad;
                    }
                }
                if (deviceId.Contains("VID_1A86&PID_55DB"))
                {
                    if (!deviceName.Contains("ch347"))
                    {
                        deviceInfo.DeviceType = DeviceType.M8None;
                    }
                    else if (status.Contains("OK"))
                    {
                        deviceInfo.DeviceType = DeviceType.M8;
                        // The name is lowercased before the split, so "USB-SERIAL CH347 (COM5)"
                        // gives DeviceName "usb-serial ch347 " and PortName "com5". The name needs
                        // a part in parentheses for index 1 to exist.
                        var nameParts = deviceName.Split(new char[] { '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
                        deviceInfo.DeviceName = nameParts[0];
                        deviceInfo.PortName = nameParts[1];
                    }
                    else
                    {
                        deviceInfo.DeviceType = DeviceType.M8Bad;
                    }
                }
            }
            return deviceInfo;
        }

        #region 手动查询USB设备类型
        /// <summary>
        /// Returns true when an OK entity with the type's ID also has the expected name. The query
        /// defaults to the M3 ADB ID, and M8 and M9 replace it. Any other type matches no name
        /// branch and returns false. WMI errors are not caught here.
        /// </summary>
        public bool FindOkUsbDevice(DeviceType type)
        {
            bool foundOk = false;
            var queryStr = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%VID_2207&PID_0006%' AND Status LIKE '%OK%'";
            switch (type)
            {
                case DeviceType.M8:
                    queryStr = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%VID_1A86&PID_55DB%' AND Status LIKE '%OK%'";
                    break;
                case DeviceType.M9:
                    queryStr = "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB%VID_04B4&PID_1004%' AND Status LIKE '%OK%'";
                    break;
            }
            using ManagementObjectSearcher mos = new ManagementObjectSearcher(queryStr);
            using var objs = mos.Get();
            foreach (ManagementObject obj in objs)
            {
                var deviceName = string.Format("{0}", obj["Name"]).ToLower();

                if (type == DeviceType.M9 && deviceName.Contains("cypress"))
                {
                    foundOk = true;
                    break;
                }

                if (type == DeviceType.M8 && deviceName.Contains("ch347"))
                {
                    foundOk = true;
                    break;
                }

                if (type == DeviceType.M3 && deviceName.Contains("android adb"))
                {
                    foundOk = true;
                    break;
                }
            }
            return foundOk;
        }
        #endregion
    }

    public class UsbDeviceInfo
    {
        /// <summary>
        /// DeviceName and PortName are set only for a working M8.
        /// </summary>
        public string DeviceName { get; set; }
        public string PortName { get; set; }
        public DeviceType DeviceType { get; set; }
        public bool IsConnected { get; set; }
    }
}
