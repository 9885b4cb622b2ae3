/*
 * Pairs a command's result code with its standard output text; the constructor sets both
 * properties.
 */
namespace RALNOVIA.UpdateAssistant.Services.M3
{
    /// <summary>
    /// 命令行执行结果：Data 为标准输出
    /// </summary>
    internal class CmdResult
    {
        public CmdResult(CmdErrCode code, string data, string error)
        {
            Code = code;
            Data = data;
        }

        public CmdErrCode Code { get; set; }

        public string Data { get; set; }
    }
}
