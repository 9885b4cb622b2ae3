/*
 * Reads and writes per-user settings under HKEY_CURRENT_USER: this tool's firmware save folder,
 * folders stored by other tools under their own keys, and the Run entry that starts the program at
 * logon. Each getter returns null when the key or value is absent, or when the value is not a
 * string.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RALNOVIA.UpdateAssistant.Helpers
{
    /// <summary>
    /// 当前用户注册表：固件保存目录、旧版工具目录、开机自启
    /// </summary>
    internal static class RegistryHelper
    {
        private const string RalnoviaKey = @"Software\RALNOVIA";
        private const string MxKey = @"Software\MX";
        private const string M8Key = @"Software\M8";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "RALNOVIA.UpdateAssistant";

        /// <summary>
        /// 固件保存目录
        /// </summary>
        public static string GetRalnoviaPath()
        {
            return GetValue(RalnoviaKey, "BurnFileSavePath");
        }

        public static void SetRalnoviaPath(string path)
        {
            // CreateSubKey opens the key for writing and creates it on the first save.
            using var key = Registry.CurrentUser.CreateSubKey(RalnoviaKey);
            key.SetValue("BurnFileSavePath", path);
        }

        /// <summary>
        /// 旧版工具的固件保存目录
        /// </summary>
        public static string GetMxPath()
        {
            return GetValue(MxKey, "BurnFileSavePath");
        }

        /// <summary>
        /// 旧版M8工具的固件目录
        /// </summary>
        public static string GetM8Path()
        {
            return GetValue(M8Key, "BurnFilePath");
        }

        /// <summary>
        /// 剩余空间最大的本地磁盘根目录
        /// </summary>
        public static string GetMaxPath()
        {
            // Only ready fixed drives are considered; when there is none, the program's own folder
            // is returned instead.
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                .OrderByDescending(d => d.AvailableFreeSpace)
                .Select(d => d.RootDirectory.FullName)
                .FirstOrDefault() ?? AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// 开机自启（当前用户 Run 项）
        /// </summary>
        public static void SetAutoRun(bool isAutoRun)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (isAutoRun)
            {
                // The path is quoted so that a folder containing spaces still launches. It expects
                // the executable to be named after AppName and to sit in the base folder.
                key.SetValue(AppName, $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppName + ".exe")}\"");
            }
            else
            {
                // Passing false suppresses the exception for an absent entry, so turning auto-run
                // off twice is harmless.
                key.DeleteValue(AppName, false);
            }
        }

        private static string GetValue(string keyName, string valueName)
        {
            using var key = Registry.CurrentUser.OpenSubKey(keyName);
            return key?.GetValue(valueName) as string;
        }
    }
}
