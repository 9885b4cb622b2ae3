/*
 * Drives the bundled adb.exe for M3 devices. Each public method logs its action, builds an adb
 * argument string and awaits SendCmd, which runs adb on a thread-pool task and wraps its output in
 * a CmdResult. Device paths are appended to basePath. Query and Delete pass the name through
 * SafeDevicePath and wrap it in single quotes inside a double-quoted shell command; Pull and Push
 * place their paths in double quotes as given. Only GetSerial parses the output; the other methods
 * return the raw result.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Media.Effects;
using System.IO;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;

namespace RALNOVIA.UpdateAssistant.Services.M3
{
    internal class M3AdbApiService
    {
        /// <summary>
        /// Prefix for all device paths. It already ends with a slash, so callers pass names
        /// relative to the M3 folder.
        /// </summary>
        private readonly string basePath = "/storage/emulated/0/M3/";
        public M3AdbApiService()
        {
        }

        #region 封装api方法

        /// <summary>
        /// 查询APP版本
        /// </summary>
        /// <returns></returns>
        public async Task<CmdResult> QueryVersion()
        {
            LogHelper.Instance.LogInfo("[M3][读取App版本]");
            // The pipe sits inside the double-quoted shell command, so grep runs on the device and
            // only the versionName line comes back.
            return await this.SendCmd($"shell \"dumpsys package com.yf.cyw|grep versionName\"");
        }
        /// <summary>
        /// 读取序列号
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetSerial()
        {
            LogHelper.Instance.LogInfo("[M3][读取设备序列号]");
            var result = "";
            var info = await this.SendCmd($"devices");
            if (info.Code == CmdErrCode.Succeed)
            {
                // adb devices prints a header line, then one line per device as serial, tab,
                // state. For "List of devices attached\r\nabc123\tdevice\r\n", the tokens are the
                // header, "abc123" and "device", so the result is "ABC123"; only the first device
                // is returned.
                string[] tokens = info.Data.Split(new char[] { '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > 1)
                {
                    result = tokens[1].ToUpper();
                }
            }
            // Empty when the command fails or no device is listed.
            return result;
        }

        /// <summary>
        /// 安装apk
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<CmdResult> Install(string path)
        {
            LogHelper.Instance.LogInfo("[M3][安装APP]");
            // The local APK path is double-quoted, so a path with spaces stays one argument.
            return await this.SendCmd($"install \"{path}\"");
        }

        /// <summary>
        /// 查询文件
        /// </summary>
        /// <param name="devicePath"></param>
        /// <returns></returns>
        public async Task<CmdResult> Query(string devicePath)
        {
            LogHelper.Instance.LogInfo("[M3][查询文件名]" + devicePath);
            // The path is single-quoted for the device shell, so a name with spaces stays one
            // argument. SafeDevicePath strips shell separators and escapes single quotes.
            return await this.SendCmd($"shell \"ls '{this.basePath}{SafeDevicePath(devicePath)}'\"");
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public async Task<CmdResult> Delete(string path)
        {
            LogHelper.Instance.LogInfo("[M3][删除文件]" + path);
            return await this.SendCmd($"shell \"rm -rf '{this.basePath}{SafeDevicePath(path)}'\" ");
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="devicePath"></param>
        /// <returns></returns>
        public async Task<CmdResult> Pull(string localPath, string devicePath)
        {
            LogHelper.Instance.LogInfo("[M3][下载文件]" + devicePath);
            // The device path comes first for pull and second for push, following adb's
            // source-then-destination order.
            return await this.SendCmd($"pull \"{this.basePath}{devicePath}\" \"{localPath}\"");
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="localPath"></param>
        /// <param name="devicePath"></param>
        /// <returns></returns>
        public async Task<CmdResult> Push(string localPath, string devicePath)
        {
            LogHelper.Instance.LogInfo("[M3][上传文件]" + devicePath);
            return await this.SendCmd($"push \"{localPath}\" \"{this.basePath}{devicePath}\" ");
        }

        /// <summary>
        /// 清除APP缓存
        /// </summary>
        /// <returns></returns>
        public async Task<CmdResult> Clear()
        {
            LogHelper.Instance.LogInfo("[M3][清除app缓存]");
            // Clears data for the same package that QueryVersion inspects.
            return await this.SendCmd($"shell pm clear com.yf.cyw");
        }

        /// <summary>
        /// 同步
        /// </summary>
        /// <returns></returns>
        public async Task<CmdResult> Sync()
        {
            LogHelper.Instance.LogInfo("[M3][同步]");
            return await this.SendCmd($"shell sync");
        }

        /// <summary>
        /// 重启机器
        /// </summary>
        /// <returns></returns>
        public async Task<CmdResult> Reboot()
        {
            LogHelper.Instance.LogInfo("[M3][重启安卓系统]");
            return await this.SendCmd($"reboot");
        }

        /// <summary>
        /// 机器从安卓状态重启到loader
        /// </summary>
        /// <returns></returns>
        public async Task<CmdResult> RebootLoader()
        {
            LogHelper.Instance.LogInfo("[M3][切换至loader模式]");
            return await this.SendCmd($"reboot loader");
        }
        #endregion

        #region 发送命令
        /// <summary>
        /// 去除设备shell中的命令分隔及替换字符
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string SafeDevicePath(string path)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            // Only these characters are removed. Whitespace and path traversal pass through
            // unchanged; single quotes are escaped for the single-quoted path the callers build.
            foreach (var c in new[] { ';', '&', '|', '`', '$', '<', '>', '"', '\n', '\r' })
            {
                // Double quotes are removed too, because the whole shell command is already inside
                // double quotes on the adb command line and one more would end that argument
                // early.
                path = path.Replace(c.ToString(), string.Empty);
            }
            // Each single quote becomes '\'' (close, escaped quote, reopen), so "a'b;c" loses the
            // semicolon and yields a'\''bc.
            return path.Replace("'", "'\\''");
        }

        /// <summary>
        /// Runs adb synchronously inside Task.Run, so callers can await without blocking. Arguments
        /// are passed verbatim, so quoting is up to each caller.
        /// </summary>
        private async Task<CmdResult> SendCmd(string arguments)
        {
            return await Task.Run(() =>
            {
                try
                {
                    Process proc = new Process();
                    // adb.exe is resolved under AppPath\ThirdPartyTools\adb. If it is missing,
                    // Start throws and the result is Error with the exception message.
                    proc.StartInfo.FileName = Path.Combine(Global.AppPath, "ThirdPartyTools", "adb", "adb.exe");
                    proc.StartInfo.Arguments = arguments;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardInput = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.StartInfo.RedirectStandardError = true;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
                    proc.StartInfo.StandardErrorEncoding = System.Text.Encoding.UTF8;

                    proc.Start();

                    // stderr is read alongside stdout, so a full stderr pipe cannot block adb
                    // while stdout is still open.
                    var errorTask = proc.StandardError.ReadToEndAsync();
                    var output = proc.StandardOutput.ReadToEnd();
                    // ReadToEnd returns once adb closes stdout, and Result then waits for the
                    // stderr read to finish.
                    var error = errorTask.Result;
                    proc.Close();

                    CmdErrCode code = CmdErrCode.Succeed;
                    // Succeed needs both an empty stderr and stdout that does not begin with "adb:
                    // error: ". Any stderr text, even a warning, marks the call Failed, though the
                    // output is still returned.
                    if (!string.IsNullOrEmpty(error) || output.StartsWith("adb: error: "))
                    {
                        code = CmdErrCode.Failed;
                    }
                    return new CmdResult(code, output, error);

                }
                catch (Exception ex)
                {
                    return new CmdResult(CmdErrCode.Error, "", ex.Message);
                }
            });
        }
        #endregion
    }
}
