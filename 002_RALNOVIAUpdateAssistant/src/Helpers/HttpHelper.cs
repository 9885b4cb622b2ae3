/*
 * Sends GET requests or JSON POST requests through one shared HttpClient and returns the response
 * body as text. A non-empty token is put unchanged into the Authorization header.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace RALNOVIA.UpdateAssistant.Helpers
{
    /// <summary>
    /// Http请求，失败时抛出异常
    /// </summary>
    internal static class HttpHelper
    {
        /// <summary>
        /// A single static client serves the whole process, so connections are reused instead of a
        /// new client being created for each call.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        public static Task<string> GetWebRequestAsync(string url, string token)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, url), token);
        }

        public static Task<string> PostWebRequestAsync(string url, string json, string token)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            return SendAsync(request, token);
        }

        private static async Task<string> SendAsync(HttpRequestMessage request, string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.TryAddWithoutValidation("Authorization", token);
            }
            using var response = await _client.SendAsync(request);
            // Any status outside 2xx throws HttpRequestException here, before the body is read.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
