/*
 * Holds process-wide static state: folders derived from the executable's location, the UI language
 * and storage-region choices kept in application settings, and the login name and local address.
 * The last two are copied into the shared TestRecord whenever they are set to a non-blank value.
 */
using System.Diagnostics;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Styles.Langs;
using RALNOVIA.UpdateAssistant.Services;
using System.IO;

namespace RALNOVIA.UpdateAssistant.Base
{
    /// <summary>
    /// Static initializers run in textual order, so AppPath is set before DataFilePath and TempPath
    /// are combined from it. Those two are computed once and do not follow later changes to
    /// AppPath.
    /// </summary>
    internal class Global
    {
        /// <summary>
        /// 应用程序路径
        /// </summary>
        public static string AppPath { get; set; } = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        /// <summary>
        /// 更新工具数据文件路径
        /// </summary>
        public static string DataFilePath { get; set; } = Path.Combine(Global.AppPath, "DataFiles");
        /// <summary>
        /// 内部临时路径
        /// </summary>
        public static string TempPath { get; set; } = Path.Combine(Global.AppPath, "Temp");
        /// <summary>
        /// 一键刷机文件路径
        /// </summary>
        public static string BurnFileSavePath { get; set; } 
        /// <summary>
        /// 当前使用语言索引，0中文，1英文
        /// </summary>
        public static int LanguageIndex 
        { 
            get
            {
                // Only the exact stored value "zh-CN" reads as 0; any other stored culture reads
                // as 1.
                return Properties.Settings.Default.Language == "zh-CN" ? 0 : 1;
            }

            set
            {
                // Any value other than 0 selects en-US. The culture is applied through
                // LanguageHelper before the setting is saved.
                string culture = value == 0 ? "zh-CN" : "en-US";
                LanguageHelper.SetLanguage(culture);
                Properties.Settings.Default.Language = culture;
                Properties.Settings.Default.Save();
            }
        }
        /// <summary>
        /// OSS存储桶地区,简体:CN,泰语:TH
        /// </summary>
        public static int OssAreaIndex
        { 
            get
            {
                return Properties.Settings.Default.OssArea == "CN" ? 0 : 1;
            }

            set
            {
                // As with LanguageIndex, only 0 maps to CN and every other value to TH, and the
                // choice is saved at once.
                string ossArea = value == 0 ? "CN" : "TH";
                Properties.Settings.Default.OssArea = ossArea;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// 更新工具升级助手程序名称
        /// </summary>
        public static string UpdateToolExeName { get; set; } = "RALNOVIA.SelfUpdateTool.exe";


        /// <summary>
        /// 登录用户账号
        /// </summary>
        private static string _userName;
        public static string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                _userName = value;
                // The backing field always takes the value, but TestRecord.Remark is overwritten
                // only by a non-blank name, so clearing the user keeps the previous remark.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    TestRecord.Remark = value;
                }
            }
        }

        /// <summary>
        /// 本机局域网IP地址
        /// </summary>
        private static string _localAddress;
        public static string LocalAddress 
        {
            get
            {
                return _localAddress;
            }
            set
            {
                _localAddress = value;
                // Works like UserName: a blank address changes only the field and leaves
                // TestRecord.Ip as it was.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    TestRecord.Ip = value;
                }
            }
        }

        /// <summary>
        /// 本地HttpApi接口调用认证Token
        /// </summary>
        public static string Token { get; set; }

        /// <summary>
        /// 查询记录上报所需记录
        /// </summary>
        public static TestRecordDto TestRecord { get; set; } = new TestRecordDto();
    }
}
