/*
 * Holds shared startup state: the arguments, the executable's folder and its DataFiles subfolder.
 * Static initializers run in textual order, so AppPath is already set when DataFilePath uses it.
 */
using System.Diagnostics;
using System.IO;

namespace RALNOVIA.SelfUpdateTool.Base
{
    internal class Global
    {
        /// <summary>
        /// 启动参数：无参数为完整安装，U 为更新，D 为安装驱动
        /// </summary>
        public static string[] StartupArgs { get; set; }

        /// <summary>
        /// 应用程序路径
        /// </summary>
        public static string AppPath { get; set; } = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        /// <summary>
        /// 更新工具数据文件路径
        /// </summary>
        public static string DataFilePath { get; set; } = Path.Combine(Global.AppPath, "DataFiles");
    }
}
