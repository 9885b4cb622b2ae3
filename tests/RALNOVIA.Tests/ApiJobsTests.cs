/*
 * Runs ApiService's login, location lookup, feedback and test-record upload against in-process
 * ApiServer instances, and FeedbackViewModel's loading on top of the login token. Each StartServer
 * call starts one more Server on a free port, with its store under a per-instance temp folder, and
 * repoints the static Settings URLs at it, so later calls in the same test reach only the newest
 * server. Data variants are made by copying the shipped apiserver-data.json with whole tables
 * replaced. Kept reads what the server stored, and Dispose stops every server started before
 * deleting the folder. Settings and Global are static state shared with other test classes, hence
 * the "Global" collection, whose tests xUnit does not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using ApiServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Modules.ModuleFeedback.ViewModels;
using RALNOVIA.UpdateAssistant.Properties;
using RALNOVIA.UpdateAssistant.Services;
using Xunit;

namespace RALNOVIA.Tests
{
    /// <summary>
    /// Login, location, feedback and test reports through ApiService against the ApiServer stand-in,
    /// started on a free loopback port with the settings pointed at it.
    /// </summary>
    [Collection("Global")]
    public class ApiJobsTests : IDisposable
    {
        /// <summary>
        /// Copied next to the test assembly; every derived data file starts from a fresh read of
        /// it.
        /// </summary>
        private static readonly string DataFile = Path.Combine(AppContext.BaseDirectory, "apiserver-data.json");

        /// <summary>
        /// Unique per test instance; holds the derived data files and the "store" subfolder the
        /// servers write submissions into.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "apiserver-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every server a test starts, including ones a later StartServer superseded, so Dispose
        /// can stop each of them.
        /// </summary>
        private readonly List<Server> _servers = new List<Server>();
        private readonly ApiService _api = new ApiService();

        /// <summary>
        /// Binding port 0 makes the OS pick an unused loopback port; the listener is stopped at
        /// once so Server or HttpListener can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The three settings are static, so each call moves the service URL and both IP lookup
        /// URLs to the newest server; a null dataFile means the shipped data.
        /// </summary>
        private void StartServer(string dataFile = null)
        {
            int port = FreePort();
            _servers.Add(Server.Start(port, dataFile ?? DataFile, Path.Combine(_folder, "store")));
            Settings.Default.ServiceAPI = $"http://localhost:{port}/api";
            Settings.Default.FirstIPAPI = $"http://localhost:{port}/ip/first";
            Settings.Default.SecondIPAPI = $"http://localhost:{port}/ip/second";
        }

        // The shipped data file with the named location tables emptied.
        private string DataWithoutLocations(params string[] tables)
        {
            // Each named table becomes an empty object; for example ("first", "second") empties
            // both location tables.
            return DataWith(tables.Select(table => (table, new JObject())).ToArray());
        }

        // The shipped data file with the named tables replaced.
        private string DataWith(params (string Table, JObject Value)[] tables)
        {
            // Parsed from the shipped file on every call, so replacements from an earlier call do
            // not carry over.
            var data = JObject.Parse(File.ReadAllText(DataFile));
            foreach (var (table, value) in tables)
            {
                data[table] = value;
            }
            Directory.CreateDirectory(_folder);
            // The table names are joined into the file name, e.g. "data-first-second.json", so
            // variants written in one test do not overwrite each other.
            string file = Path.Combine(_folder, $"data-{string.Join("-", tables.Select(t => t.Table))}.json");
            File.WriteAllText(file, data.ToString());
            return file;
        }

        private async Task<string> LoginToken()
        {
            return (await _api.Login(Settings.Default.ApiUserName, Settings.Default.ApiPassWord)).Data.token;
        }

        private string[] Kept(string kind)
        {
            // Each kind of submission has its own subfolder under the store; an empty array when
            // nothing was kept lets Assert.Single fail on the count.
            string folder = Path.Combine(_folder, "store", kind);
            return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
        }

        public void Dispose()
        {
            // Servers are stopped before the folder is deleted, so none is still writing into the
            // store.
            _servers.ForEach(s => s.Dispose());
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        [Fact]
        public async Task LoginWithSettingsAccountGivesTokenAndWrongPasswordGivesServerMessage()
        {
            StartServer();

            var ok = await _api.Login(Settings.Default.ApiUserName, Settings.Default.ApiPassWord);
            var wrong = await _api.Login(Settings.Default.ApiUserName, "not-the-password");

            Assert.True(ok.Success);
            Assert.False(string.IsNullOrEmpty(ok.Data.token));
            Assert.False(wrong.Success);
            Assert.Equal("Wrong user name or password", wrong.Message);
        }

        [Fact]
        public async Task LocalAddressComesFromFirstServiceElseFromSecondElseIsEmpty()
        {
            StartServer();
            string first = await _api.GetLocalAddress();
            // Each StartServer repoints the settings, so the three lookups go to full data, then
            // data without the first table, then data without both.
            StartServer(DataWithoutLocations("first"));
            string second = await _api.GetLocalAddress();
            StartServer(DataWithoutLocations("first", "second"));
            string none = await _api.GetLocalAddress();

            Assert.Equal("中国广东省深圳市南山区", first);
            Assert.Equal("中国浙江省杭州市西湖区", second);
            Assert.Equal("", none);
        }

        [Fact]
        public async Task FeedbackPageListsAddressesAndSelectsLocalAddress()
        {
            StartServer();
            Global.Token = await LoginToken();
            Global.LocalAddress = "中国广东省深圳市南山区";
            // The model reads Global.Token and Global.LocalAddress, so both are set before it is
            // built.
            var vm = new FeedbackViewModel(_api, null);

            // OnLoaded is async void: wait until its last step, the city selection, has run.
            async Task Load()
            {
                vm.LoadedCommand.Execute(null);
                // Polls up to 200 times 50 ms, about 10 s, for the city selection matching
                // Global.LocalAddress; it then returns either way, so a missing selection fails
                // the asserts instead of hanging.
                for (int i = 0; i < 200 && vm.CityIndex != 1; i++)
                {
                    await Task.Delay(50);
                }
            }

            await Load();

            Assert.Equal(new[] { "泰国", "中国", "新加坡" }, vm.CountryList.Select(c => c.Title));
            Assert.Equal(new[] { "北京市", "广东省", "浙江省" }, vm.AreaList.Select(c => c.Title));
            Assert.Equal(new[] { "广州市", "深圳市", "珠海市" }, vm.CityList.Select(c => c.Title));
            // Index 1 in each of the three lists is the entry named in the local address.
            Assert.Equal((1, 1, 1), (vm.CountryIndex, vm.AreaIndex, vm.CityIndex));
            Assert.Equal("中国-广东省-深圳市", vm.FeedbackAddress);

            vm.CountryIndex = 2;
            // With the third country chosen, the address is that country's name alone, without the
            // hyphen-joined area and city.
            Assert.Equal("新加坡", vm.FeedbackAddress);

            // The region keeps the view, so showing the page again runs OnLoaded again.
            await Load();

            Assert.Equal(new[] { "泰国", "中国", "新加坡" }, vm.CountryList.Select(c => c.Title));
            // Loading again lists the countries once, not doubled, and puts the selection back on
            // the local address, undoing the country picked above.
            Assert.Equal("中国-广东省-深圳市", vm.FeedbackAddress);
        }

        [Fact]
        public async Task FeedbackAddressTakesNamesWithSpacesAndIsEmptyWithoutList()
        {
            // Newtonsoft accepts the single-quoted JSON; the only country, area and city all
            // contain spaces.
            StartServer(DataWith(("countries", JObject.Parse("{'United States': {'New York': ['New York City']}}"))));
            Global.Token = await LoginToken();
            // An empty local address forces no selection, so the wait below watches for the city
            // list to fill instead of a city index.
            Global.LocalAddress = "";
            var vm = new FeedbackViewModel(_api, null);

            vm.LoadedCommand.Execute(null);
            for (int i = 0; i < 200 && vm.CityList.Count == 0; i++)
            {
                await Task.Delay(50);
            }

            // The first country, area and city are joined with "-", spaces kept.
            Assert.Equal("United States-New York-New York City", vm.FeedbackAddress);
            // The address request failed or has not run: the submit still reads the address.
            Assert.Equal("", new FeedbackViewModel(_api, null).FeedbackAddress);
        }

        [Fact]
        public async Task EmptyReplyFailsLoginAndTestRecordUpload()
        {
            // This test uses a bare HttpListener instead of Server: every request is answered by
            // closing the response with no body, and the loop stops once the listener is disposed
            // at the end of the test.
            int port = FreePort();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://localhost:{port}/");
            http.Start();
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    (await http.GetContextAsync()).Response.Close();
                }
            });
            // Only the service URL is repointed; neither call below does an IP lookup.
            Settings.Default.ServiceAPI = $"http://localhost:{port}/api";

            // An empty reply makes both calls report failure rather than throw.
            Assert.False((await _api.Login(Settings.Default.ApiUserName, Settings.Default.ApiPassWord)).Success);
            Assert.False(await _api.UploadTestReport(new TestRecordDto(), "token"));
        }

        [Fact]
        public async Task FeedbackIsKeptWithTokenAndThrowsWithout()
        {
            StartServer();
            string token = await LoginToken();
            // The request as OnSubmit builds it.
            string json = JsonConvert.SerializeObject(new
            {
                Type = 2,
                Content = "升级后屏幕不亮",
                Name = "ralnovia",
                Contact = "13800000000",
                Address = "中国-广东省-深圳市",
                ImageList = new List<object> { new { Extension = ".png", Content = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47 }) } }
            });

            // With a token the feedback is accepted; without one SubmitFeedback throws
            // HttpRequestException, where UploadTestReport returns false.
            Assert.True(await _api.SubmitFeedback(json, token));
            await Assert.ThrowsAsync<HttpRequestException>(() => _api.SubmitFeedback(json, null));

            // Exactly one file is stored and it equals the sent JSON, so the token-less request
            // left nothing behind.
            Assert.Equal(json, File.ReadAllText(Assert.Single(Kept("feedback"))));
        }

        [Fact]
        public async Task TestRecordIsKeptWithTokenAndRefusedWithout()
        {
            StartServer();
            string token = await LoginToken();
            // Filled as login and an M8 upgrade fill it.
            Global.TestRecord = new TestRecordDto();
            Global.UserName = Settings.Default.ApiUserName;
            Global.LocalAddress = "中国广东省深圳市南山区";
            Global.TestRecord.DeviceId = "M8A0001-[M8]";
            Global.TestRecord.Records = new List<ProductTypeRq> { new ProductTypeRq { ProductType = "M8", Count = 3 } };

            // The same record is accepted with a token and refused without one.
            Assert.True(await _api.UploadTestReport(Global.TestRecord, token));
            Assert.False(await _api.UploadTestReport(Global.TestRecord, null));

            // The records store holds a JSON array, and the single entry shows the refused upload
            // added nothing.
            var record = Assert.Single(JArray.Parse(File.ReadAllText(Assert.Single(Kept("records")))));
            Assert.Equal("M8A0001-[M8]", (string)record["DeviceId"]);
            // The record was never given an Ip, so this value comes from the Global.LocalAddress
            // set above.
            Assert.Equal("中国广东省深圳市南山区", (string)record["Ip"]);
            Assert.Equal("ralnovia", (string)record["Remark"]);
            Assert.Equal("M8", (string)record["Records"][0]["ProductType"]);
            Assert.Equal(3, (int)record["Records"][0]["Count"]);
        }
    }
}
