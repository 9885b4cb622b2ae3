/*
 * Installs every driver package under the Drivers folder beside the executable by running pnputil
 * once per .inf file, one file at a time, and reports each step through the given RichLogService.
 * The result is false when the folder is missing, when it holds no .inf files, or when any single
 * install fails. A failed file does not stop the remaining installs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using RALNOVIA.SelfUpdateTool.Base;
using RALNOVIA.SelfUpdateTool.Services;

namespace RALNOVIA.SelfUpdateTool.Helpers
{
    internal static class RuntimeHelper
    {
        /// <summary>
        /// 安装程序目录下 Drivers 文件夹中的全部设备驱动（每个.inf 经 pnputil 安装），全部安装成功才返回true
        /// </summary>
        public static async Task<bool> InstallDeviceDrive(RichLogService log)
        {
            string driverPath = Path.Combine(Global.AppPath, "Drivers");
            if (!Directory.Exists(driverPath))
            {
                log.Error("未找到驱动文件夹：" + driverPath);
                return false;
            }
            // AllDirectories also finds .inf files in subfolders, so each driver package can keep
            // its own folder.
            var infFiles = Directory.GetFiles(driverPath, "*.inf", SearchOption.AllDirectories);
            if (infFiles.Length == 0)
            {
                log.Error("驱动文件夹中没有驱动文件：" + driverPath);
                return false;
            }
            // Starts true and only turns false; one failure sets it false, but the loop still
            // tries the remaining files.
            bool isAllInstalled = true;
            foreach (var inf in infFiles)
            {
                log.Info("正在安装驱动：" + inf);
                try
                {
                    // 安装驱动需要管理员权限：程序未以管理员运行时由系统弹出UAC确认
                    var startInfo = new ProcessStartInfo("pnputil.exe", $"/add-driver \"{inf}\" /install")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    // With UseShellExecute and runas, Process.Start can throw, for example when
                    // the elevation prompt is declined. The catch below records that as a failure
                    // for this file only.
                    using (var process = Process.Start(startInfo))
                    {
                        // Awaiting exit keeps installs strictly sequential, and ExitCode can only
                        // be read after the process has ended.
                        await process.WaitForExitAsync();
                        // 0 成功；3010 成功，需重启；259 已加入驱动库，当前没有可更新的设备
                        if (process.ExitCode == 0 || process.ExitCode == 3010 || process.ExitCode == 259)
                        {
                            log.Suc("驱动安装成功：" + Path.GetFileName(inf));
                        }
                        else
                        {
                            isAllInstalled = false;
                            log.Error($"驱动安装失败：{Path.GetFileName(inf)}，错误码 {process.ExitCode}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    isAllInstalled = false;
                    log.Error($"驱动安装失败：{Path.GetFileName(inf)}，{ex.Message}");
                }
            }
            return isAllInstalled;
        }
    }
}
