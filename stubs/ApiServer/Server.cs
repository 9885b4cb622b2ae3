// Stand-in for the vendor's web API and the two IP-location services that the main program's
// ApiService calls (not the real services). It listens on http://localhost:{port}/ and answers:
//   POST /api/LoginAndQueryVersion  {username, password} -> ApiResult with Data.token for an account of the data file
//   GET  /api/Country               (token) -> the data file's countries: {country: {area: [city, ...]}}, {} for no areas
//   POST /api/Feedback              (token) -> the body kept in <store>/feedback, {"success": true}
//   POST /api/UploadTestRecord      (token) -> the list of test records kept in <store>/records, ApiResult
//   GET  /ip/first, /ip/second      -> the caller's location looked up by its address in the data file's
//                                      "first" and "second" tables, each in the shape its service gives;
//                                      /ip/first answers an empty body for an address it does not hold.
// The token is the Authorization header's value as login gave it; a missing or unknown one gets 401.

using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        // Tokens handed out by login, with the user they belong to.
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();

        private readonly JObject _data;

        // Feedback goes to <store folder>/feedback, test records to <store folder>/records, one file per request.
        private readonly string _storeFolder;

        private Server(int port, string dataFile, string storeFolder)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _storeFolder = storeFolder;
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        /// <summary>
        /// Called with one line for each request answered.
        /// </summary>
        public Action<string> Log { get; set; }

        public static Server Start(int port, string dataFile, string storeFolder)
        {
            var server = new Server(port, dataFile, storeFolder);
            server._listener.Start();
            Task.Run(server.AcceptLoop);
            return server;
        }

        public void Stop()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                catch (HttpListenerException)
                {
                    continue;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            string line = $"{request.HttpMethod} {request.Url.PathAndQuery} from {CallerAddress(context)}";
            int status;
            try
            {
                string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/');
                switch (route)
                {
                    case "POST /api/LoginAndQueryVersion":
                        status = Login(context);
                        break;
                    case "GET /api/Country":
                        status = Authorized(context) ? Reply(context, 200, _data["countries"] ?? new JObject()) : Refuse(context);
                        break;
                    case "POST /api/Feedback":
                        status = Authorized(context) ? Feedback(context) : Refuse(context);
                        break;
                    case "POST /api/UploadTestRecord":
                        status = Authorized(context) ? UploadTestRecord(context) : Refuse(context);
                        break;
                    case "GET /ip/first":
                        status = FirstLocation(context);
                        break;
                    case "GET /ip/second":
                        status = SecondLocation(context);
                        break;
                    default:
                        status = Reply(context, 404, new JObject { ["Success"] = false, ["Message"] = "Not found: " + route });
                        break;
                }
            }
            catch (JsonException ex)
            {
                status = Reply(context, 400, new JObject { ["Success"] = false, ["Message"] = "Bad JSON: " + ex.Message });
            }
            catch (Exception ex)
            {
                status = Reply(context, 500, new JObject { ["Success"] = false, ["Message"] = ex.Message });
            }
            Log?.Invoke($"{line} -> {status}");
        }

        #region api

        private int Login(HttpListenerContext context)
        {
            var body = JObject.Parse(ReadBody(context));
            string username = (string)body["username"];
            string password = (string)body["password"];
            foreach (var user in _data["users"] ?? new JArray())
            {
                if (username != null && username == (string)user["username"] && password == (string)user["password"])
                {
                    string token = Guid.NewGuid().ToString("N");
                    _tokens[token] = username;
                    return Reply(context, 200, new JObject
                    {
                        ["Success"] = true,
                        ["Message"] = "Login succeeded",
                        ["Data"] = new JObject { ["token"] = token }
                    });
                }
            }
            return Reply(context, 200, new JObject { ["Success"] = false, ["Message"] = "Wrong user name or password" });
        }

        private int Feedback(HttpListenerContext context)
        {
            string body = ReadBody(context);
            JToken.Parse(body);
            Keep("feedback", body);
            return Reply(context, 200, new JObject { ["success"] = true });
        }

        private int UploadTestRecord(HttpListenerContext context)
        {
            string body = ReadBody(context);
            if (JToken.Parse(body) is not JArray records)
            {
                return Reply(context, 400, new JObject { ["Success"] = false, ["Message"] = "A list of test records is expected" });
            }
            Keep("records", body);
            return Reply(context, 200, new JObject { ["Success"] = true, ["Message"] = $"{records.Count} test record(s) kept" });
        }

        #endregion

        #region ip

        private int FirstLocation(HttpListenerContext context)
        {
            string ip = CallerAddress(context);
            if (_data["first"]?[ip] is not JObject location)
            {
                return Reply(context, 200, "");
            }
            return Reply(context, 200, new JObject
            {
                ["ip"] = ip,
                ["data"] = new JObject
                {
                    ["country"] = location["country"],
                    ["prov"] = location["province"],
                    ["city"] = location["city"],
                    ["district"] = location["district"]
                }
            });
        }

        private int SecondLocation(HttpListenerContext context)
        {
            string ip = CallerAddress(context);
            if (_data["second"]?[ip] is not JObject location)
            {
                return Reply(context, 404, new JObject { ["ip"] = ip, ["message"] = "No location for this address" });
            }
            return Reply(context, 200, new JObject
            {
                ["ip"] = ip,
                ["country"] = location["country"],
                ["province"] = location["province"],
                ["city"] = location["city"],
                ["area"] = location["district"]
            });
        }

        #endregion

        #region helpers

        private bool Authorized(HttpListenerContext context)
        {
            string token = context.Request.Headers["Authorization"];
            return !string.IsNullOrEmpty(token) && _tokens.ContainsKey(token);
        }

        private int Refuse(HttpListenerContext context)
        {
            return Reply(context, 401, new JObject { ["Success"] = false, ["Message"] = "A token from login is required" });
        }

        private static string CallerAddress(HttpListenerContext context)
        {
            var address = context.Request.RemoteEndPoint.Address;
            return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        }

        private static string ReadBody(HttpListenerContext context)
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        // One file per request, named by time and a random part so that parallel requests never share one.
        private void Keep(string kind, string body)
        {
            string folder = Path.Combine(_storeFolder, kind);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.json"), body, Encoding.UTF8);
        }

        private static int Reply(HttpListenerContext context, int status, JToken body)
        {
            return Reply(context, status, body.ToString(Formatting.None));
        }

        private static int Reply(HttpListenerContext context, int status, string body)
        {
            var response = context.Response;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            return status;
        }

        #endregion
    }
}
