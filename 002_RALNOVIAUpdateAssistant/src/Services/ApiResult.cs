/*
 * Data shapes for API replies: a success flag with a message, a generic variant that adds a typed
 * Data payload, and the login token.
 */
namespace RALNOVIA.UpdateAssistant.Services
{
    /// <summary>
    /// 接口返回结果
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }

    public class ApiResult<T> : ApiResult
    {
        public T Data { get; set; }
    }

    /// <summary>
    /// 登录接口返回数据
    /// </summary>
    public class LoginApiResult
    {
        public string token { get; set; }
    }
}
