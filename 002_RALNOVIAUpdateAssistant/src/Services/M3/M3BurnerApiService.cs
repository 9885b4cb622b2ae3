/*
 * Drives the bundled upgrade_tool.exe to flash M3 devices. Each public method logs, builds an
 * argument string and awaits SendCmd, which runs the tool on a thread-pool task and returns its
 * stdout, stderr and a CmdErrCode. The commands write a loader, write a partition image, query the
 * device mode and reset from Loader to Maskrom.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;

namespace RALNOVIA.UpdateAssistant.Services.M3
{
    internal class M3BurnerApiService
    {
        public M3BurnerApiService()
        {
        }

        #region API

        /// <summary>
        /// 烧录loader文件
        /// -noreset 写入后不重启
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public async Task<CmdResult> WriteLoader(string filePath)
        {
            LogHelper.Instance.LogInfo("[M3][烧录loader文件不重启设备]" + filePath);
            // -noreset is appended, so the device is not restarted after the write. filePath is
            // double-quoted to allow spaces.
            return await this.SendCmd($"ul \"{filePath}\" -noreset");
        }

        /// <summary>
        /// 烧录boot分区镜像
        /// </summary>
        /// <param name="areaName">数字字符串，比如烧录.\mtdparts\boot.bin 则areaName传入“0x00002000"</param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public async Task<CmdResult> WriteImg(string areaName, string filePath)
        {
            LogHelper.Instance.LogInfo("[M3][烧录boot分区镜像]" + filePath);
            // areaName is placed right after a hyphen, so "0x00002000" gives di -0x00002000
            // followed by the quoted file path. It is neither quoted nor checked.
            return await this.SendCmd($"di -{areaName} \"{filePath}\"");
        }

        /// <summary>
        /// 查询设备模式:Loader或者Maskrom
        /// </summary>
        /// <returns></returns>
        public async Task<CmdResult> QueryDevice()
        {
            LogHelper.Instance.LogInfo("[M3][查询设备模式]");
            // Returns the tool's raw listing; no parsing of Loader or Maskrom happens here.
            return await this.SendCmd($"ld");
        }

        /// <summary>
        /// 命令上从Loader切换到Maskrom
        /// </summary>
        /// <returns></returns>
        public async Task<CmdResult> ResetDevice()
        {
            LogHelper.Instance.LogInfo("[M3][loader切换到maskrom]");
            return await this.SendCmd($"rd");
        }
        #endregion

        #region 发送命令
        /// <summary>
        /// Same pattern as M3AdbApiService.SendCmd, but the executable is upgrade_tool.exe directly
        /// under ThirdPartyTools.
        /// </summary>
        private async Task<CmdResult> SendCmd(string arguments)
        {
            return await Task.Run(() =>
            {
                try
                {
                    Process proc = new Process
                    {
                        StartInfo =
                        {
                            FileName = Path.Combine(Global.AppPath, "ThirdPartyTools", "upgrade_tool.exe"),
                            Arguments = arguments,
                            UseShellExecute = false,
                            RedirectStandardInput = true,  //影响child process 是否可读取parent process 的input流
                            RedirectStandardOutput = true, //影响child process 是否可向parent process 的outeput流写
                            RedirectStandardError = true,
                            CreateNoWindow = true,         //不创建窗口
                            StandardOutputEncoding = System.Text.Encoding.UTF8,
                            StandardErrorEncoding = System.Text.Encoding.UTF8
                        }
                    };
                    proc.Start();

                    // As in M3AdbApiService, stderr is read alongside stdout, so a full stderr
                    // pipe cannot block the tool while stdout is still open.
                    var errorTask = proc.StandardError.ReadToEndAsync();
                    var output = proc.StandardOutput.ReadToEnd();
                    var error = errorTask.Result;
                    proc.Close();

                    CmdErrCode code = CmdErrCode.Succeed;
                    // Unlike the adb wrapper, only stderr decides failure. stdout is not checked
                    // for an error prefix, so a run that reports errors only on stdout still
                    // counts as Succeed.
                    if (!string.IsNullOrEmpty(error))
                    {
                        code = CmdErrCode.Failed;
                    }
                    return new CmdResult(code, output, error);
                }
                catch (Exception ex)
                {
                    // Exceptions, such as a missing executable, give Error with empty output and
                    // the exception message.
                    return new CmdResult(CmdErrCode.Error, "", ex.Message);
                }
            });
        }
        #endregion
    }
}
