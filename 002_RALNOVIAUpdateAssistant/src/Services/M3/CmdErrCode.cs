/*
 * Outcome of a tool command: failed output, success, or exception.
 */
namespace RALNOVIA.UpdateAssistant.Services.M3
{
    enum CmdErrCode
    {
        Failed = 0,
        Succeed = 1,
        Error = 2,
    }
}
