/*
 * Plays the device jobs of HomeM3ViewModel through M3AdbApiService and M3BurnerApiService, using
 * adb and upgrade_tool scripts copied into a temporary ThirdPartyTools folder. The constructor
 * copies the scripts, writes device.json with the played device's serial, mode, installed package
 * and partitions, and points Global.AppPath and Global.BurnFileSavePath at the temp root. Tests
 * put firmware under Local and device files under OnDevice, run the service calls in the view
 * model's order, then read the device folder back. Dispose restores both Global paths and deletes
 * the root. Both paths are static, hence the "Global" collection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Services.M3;
using Xunit;

namespace RALNOVIA.Tests
{
    /// <summary>
    /// The M3 jobs of HomeM3ViewModel, step by step in its order, through M3AdbApiService and
    /// M3BurnerApiService with the adb and upgrade_tool stand-ins in a temporary Global.AppPath.
    /// The played M3 is kept in ThirdPartyTools/M3Device there.
    /// </summary>
    [Collection("Global")]
    public class M3DeviceTests : IDisposable
    {
        /// <summary>
        /// Shortens the many success checks.
        /// </summary>
        private const CmdErrCode Succeed = CmdErrCode.Succeed;

        private readonly string _root = Path.Combine(Path.GetTempPath(), "ralnovia-m3-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor replaces them, so Dispose can put them back.
        /// </summary>
        private readonly string _appPath = Global.AppPath;
        private readonly string _burnPath = Global.BurnFileSavePath;
        private readonly string _device;

        public M3DeviceTests()
        {
            // Walks up from the test output to the repository root to find the scripts under
            // stubs.
            var repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "RALNOVIA.sln")))
            {
                repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
            }
            var tools = Path.Combine(_root, "ThirdPartyTools");
            Tool(Path.Combine(repo, "stubs", "adb", "adb.exe"), Path.Combine(tools, "adb", "adb.exe"));
            Tool(Path.Combine(repo, "stubs", "upgrade_tool", "upgrade_tool.exe"), Path.Combine(tools, "upgrade_tool.exe"));
            _device = Path.Combine(tools, "M3Device");
            // The serial is stored in lower case; GetSerial is expected to return it upper-cased.
            Put(Path.Combine(_device, "device.json"), "{\"serial\": \"m3a1b2c3\", \"mode\": \"normal\", " +
                "\"packages\": {\"com.yf.cyw\": {\"versionName\": \"1.0.0\", \"versionCode\": 1}}, " +
                "\"partitions\": [\"uboot\", \"boot\", \"recovery\", \"rootfs\"]}");
            // The services look for their tools under Global.AppPath, which the missing-tools test
            // relies on.
            Global.AppPath = _root;
            Global.BurnFileSavePath = Path.Combine(_root, "Burn");
        }

        public void Dispose()
        {
            Global.AppPath = _appPath;
            Global.BurnFileSavePath = _burnPath;
            Directory.Delete(_root, true);
        }

        private static void Tool(string script, string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(script, path);
            // Owner execute permission lets the scripts, despite their .exe names, start as
            // processes.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        private static string Put(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes a zip holding only a plain-text AndroidManifest.xml with package, versionCode and
        /// versionName, which is what Install is checked against in device.json.
        /// </summary>
        private static void Apk(string path, string version, int code)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            using var writer = new StreamWriter(zip.CreateEntry("AndroidManifest.xml").Open());
            writer.Write("<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"com.yf.cyw\" " +
                $"android:versionCode=\"{code}\" android:versionName=\"{version}\"/>");
        }

        /// <summary>The local copy of the firmware that CheckUpdateFile downloads.</summary>
        private static string Local(params string[] parts)
        {
            // The collection expression appends the parts after the M3 folder, e.g. Local("PIC",
            // "logo.bmp") gives BurnFileSavePath/M3/PIC/logo.bmp.
            return Path.Combine([Global.BurnFileSavePath, "M3", .. parts]);
        }

        private string OnDevice(string devicePath)
        {
            // A device path such as "FW/old.bin" maps into the played device's storage under
            // fs/storage/emulated/0/M3.
            return Path.Combine(_device, "fs", "storage", "emulated", "0", "M3", devicePath);
        }

        private string Read(string devicePath)
        {
            var path = OnDevice(devicePath);
            // Null for a missing file, so asserts can check deletions.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private JObject Device()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(_device, "device.json")));
        }

        [Fact]
        public async Task SystemUpgradeRunsInUpdateFileToDeviceOrder()
        {
            Put(OnDevice("PIC/logo.bmp"), "on device");
            Put(OnDevice("FW/old.bin"), "older set");
            // An app cache file that must be gone once the upgrade has run.
            var cache = Put(Path.Combine(_device, "fs", "data", "data", "com.yf.cyw", "cache", "c"), "cache");
            Put(Local("PIC", "logo.bmp"), "logo");
            Put(Local("PIC", "menu", "start.bmp"), "start");
            Apk(Local("APP", "M3_1.1.0.apk"), "1.1.0", 2);
            Put(Local("FW", "mcu.bin"), "mcu");
            Put(Local("M3.config"), "# M3\nAppVersion=1.1.0\n");
            var adb = new M3AdbApiService();

            Assert.Equal(Succeed, (await adb.QueryVersion()).Code);
            Assert.Equal("M3A1B2C3", await adb.GetSerial());
            Assert.Equal(Succeed, (await adb.Clear()).Code);
            foreach (var item in Directory.GetFiles(Local("PIC"), "*.bmp", SearchOption.AllDirectories))
            {
                // Keeps the path from "PIC" on with backslashes turned to slashes, e.g.
                // .../M3/PIC/menu/start.bmp becomes PIC/menu/start.bmp.
                var strindex = item.IndexOf("PIC");
                var deviceBmpPath = item.Substring(strindex, item.Length - strindex).Replace("\\", "/");
                // A successful Query means the device already has the file, so it is not pushed;
                // logo.bmp keeps its device copy.
                if ((await adb.Query(deviceBmpPath)).Code != Succeed)
                {
                    Assert.Equal(Succeed, (await adb.Push(item, deviceBmpPath)).Code);
                }
            }
            var deviceVersion = (await adb.QueryVersion()).Data.Trim();
            // Before Install the device still reports the older app version.
            Assert.DoesNotContain("1.1.0", deviceVersion);
            // Picks the APK whose file name carries the target version.
            var apk = Directory.GetFiles(Local("APP"), "*.apk", SearchOption.AllDirectories).First(f => f.Contains("1.1.0"));
            Assert.Equal(Succeed, (await adb.Install(apk)).Code);
            // FW is deleted before the push, so old.bin does not survive next to the new files.
            Assert.Equal(Succeed, (await adb.Delete("FW")).Code);
            Assert.Equal(Succeed, (await adb.Push(Local("FW"), "FW")).Code);
            Assert.Equal(Succeed, (await adb.Push(Local("M3.config"), "M3.config")).Code);
            Assert.Equal(Succeed, (await adb.Sync()).Code);
            Assert.Equal(Succeed, (await adb.Reboot()).Code);

            // A picture the device already has is not pushed again; the FW folder is replaced.
            Assert.Equal("on device", Read("PIC/logo.bmp"));
            Assert.Equal("start", Read("PIC/menu/start.bmp"));
            Assert.Equal("mcu", Read("FW/mcu.bin"));
            Assert.Null(Read("FW/old.bin"));
            Assert.Equal("# M3\nAppVersion=1.1.0\n", Read("M3.config"));
            Assert.False(File.Exists(cache));
            Assert.Equal("versionName=1.1.0", (await adb.QueryVersion()).Data.Trim());
            Assert.Equal("1.1.0", (string)Device()["packages"]["com.yf.cyw"]["versionName"]);
        }

        [Fact]
        public async Task CustomPicturesAndVideosArePushedAndRestored()
        {
            foreach (var path in new[] { "Custom_PIC/Custom1.bmp", "VIDEO/1.mp4" })
            {
                Put(OnDevice(path), "factory " + path);
                Put(Local(path.Split('/')), "factory " + path);
            }
            // Six picture slots and five video slots; empty slots are skipped and index i goes to
            // number i + 1, e.g. index 1 becomes Custom2.bmp.
            string[] pictures = [null, Put(Path.Combine(_root, "mine", "beach.png"), "beach"), null, null, null, null];
            string[] videos = [Put(Path.Combine(_root, "mine", "clip.mp4"), "clip"), null, null, null, null];
            var adb = new M3AdbApiService();

            Assert.Equal(Succeed, (await adb.Clear()).Code);
            for (int i = 0; i < pictures.Length; i++)
            {
                if (string.IsNullOrEmpty(pictures[i])) continue;
                Assert.Equal(Succeed, (await adb.Push(pictures[i], $"Custom_PIC/Custom{i + 1}.bmp")).Code);
            }
            for (int i = 0; i < videos.Length; i++)
            {
                if (string.IsNullOrEmpty(videos[i])) continue;
                Assert.Equal(Succeed, (await adb.Push(videos[i], $"VIDEO/{i + 1}.mp4")).Code);
            }
            Assert.Equal(Succeed, (await adb.Reboot()).Code);
            Assert.Equal("beach", Read("Custom_PIC/Custom2.bmp"));
            Assert.Equal("clip", Read("VIDEO/1.mp4"));

            Assert.Equal(Succeed, (await adb.Clear()).Code);
            foreach (var devicePath in new[] { "Custom_PIC", "VIDEO" })
            {
                // Restoring deletes each folder and pushes the local factory copy, so Custom2.bmp,
                // which the factory set lacks, disappears.
                Assert.Equal(Succeed, (await adb.Delete(devicePath)).Code);
                Assert.Equal(Succeed, (await adb.Push(Local(devicePath), devicePath)).Code);
            }
            Assert.Equal(Succeed, (await adb.Reboot()).Code);
            Assert.Null(Read("Custom_PIC/Custom2.bmp"));
            Assert.Equal("factory Custom_PIC/Custom1.bmp", Read("Custom_PIC/Custom1.bmp"));
            Assert.Equal("factory VIDEO/1.mp4", Read("VIDEO/1.mp4"));
        }

        [Fact]
        public async Task QueryAndDeleteTakeANameWithASpaceWhole()
        {
            Put(OnDevice("PIC/my logo.bmp"), "logo");
            var adb = new M3AdbApiService();

            Assert.Equal(Succeed, (await adb.Query("PIC/my logo.bmp")).Code);
            // Created after the Query so a delete that split the name at the space would hit
            // "PIC/my" and remove it.
            Put(OnDevice("PIC/my"), "another picture");
            Assert.Equal(Succeed, (await adb.Delete("PIC/my logo.bmp")).Code);
            Assert.Null(Read("PIC/my logo.bmp"));
            Assert.Equal("another picture", Read("PIC/my"));
        }

        [Fact]
        public async Task OtaWritesLoaderAndImagesInLoaderMode()
        {
            var ota = Local("OTA", "V2.0");
            Put(Path.Combine(ota, "UpdateLog.txt"), "V2.0");
            var loader = Put(Path.Combine(ota, "MiniLoaderAll.bin"), "BOOT loader");
            Put(Path.Combine(ota, "boot.img"), "boot image");
            Put(Path.Combine(ota, "recovery.img"), "recovery image");
            var adb = new M3AdbApiService();
            var burner = new M3BurnerApiService();

            // In loader mode adb sees no device, so GetSerial returns an empty string.
            Assert.Equal(Succeed, (await adb.RebootLoader()).Code);
            Assert.Equal("", await adb.GetSerial());
            var device = await burner.QueryDevice();
            Assert.True(device.Code == Succeed && device.Data.ToLower().Contains("loader"));
            Assert.Equal(Succeed, (await burner.WriteLoader(loader)).Code);
            // Each .img goes to the partition named by its file name, e.g. boot.img to "boot".
            foreach (var img in Directory.GetFiles(ota).Where(f => Path.GetExtension(f) == ".img"))
            {
                Assert.Equal(Succeed, (await burner.WriteImg(Path.GetFileNameWithoutExtension(img), img)).Code);
            }
            Assert.Equal(Succeed, (await burner.ResetDevice()).Code);

            // The upgrade_tool script records the loader and each written image in the device
            // folder.
            Assert.Equal("BOOT loader", File.ReadAllText(Path.Combine(_device, "loader.bin")));
            Assert.Equal("boot image", File.ReadAllText(Path.Combine(_device, "parts", "boot.img")));
            Assert.Equal("recovery image", File.ReadAllText(Path.Combine(_device, "parts", "recovery.img")));
            // After ResetDevice the device is back in normal mode, so adb reports the serial and
            // the burner no longer sees a loader.
            Assert.Equal("M3A1B2C3", await adb.GetSerial());
            Assert.DoesNotContain("loader", (await burner.QueryDevice()).Data.ToLower());
        }

        [Fact]
        public async Task BurnerReturnsWhenTheToolFillsStderrBeforeClosingStdout()
        {
            // A tool that writes more error text than a pipe holds, then its output.
            Put(Path.Combine(_root, "ThirdPartyTools", "upgrade_tool.exe"),
                "#!/usr/bin/env python3\nimport sys\nsys.stderr.write('e' * 200000)\nprint('done')\n");

            var result = await new M3BurnerApiService().QueryDevice().WaitAsync(TimeSpan.FromSeconds(30));

            // Code is Failed while Data still holds the stdout text, so both streams were read
            // through.
            Assert.Equal(CmdErrCode.Failed, result.Code);
            Assert.Equal("done", result.Data.Trim());
        }

        [Fact]
        public async Task RefusedCommandsFailAndMissingToolsErr()
        {
            // The device runs a newer app than M3.config names: adb refuses the downgrade.
            Put(Path.Combine(_device, "device.json"), "{\"serial\": \"m3a1b2c3\", \"mode\": \"normal\", " +
                "\"packages\": {\"com.yf.cyw\": {\"versionName\": \"1.2.0\", \"versionCode\": 3}}, \"partitions\": [\"boot\"]}");
            Apk(Local("APP", "M3_1.1.0.apk"), "1.1.0", 2);
            var image = Put(Path.Combine(_root, "boot.img"), "boot image");
            var adb = new M3AdbApiService();
            var burner = new M3BurnerApiService();

            Assert.Equal(CmdErrCode.Failed, (await adb.Install(Local("APP", "M3_1.1.0.apk"))).Code);
            // In Android mode upgrade_tool finds no Loader device and refuses to write.
            Assert.DoesNotContain("loader", (await burner.QueryDevice()).Data.ToLower());
            Assert.Equal(CmdErrCode.Failed, (await burner.WriteImg("boot", image)).Code);

            // No tools exist under this path: the calls return Error, apart from Failed, and
            // GetSerial returns an empty string instead of throwing.
            Global.AppPath = Path.Combine(_root, "Empty");
            Assert.Equal(CmdErrCode.Error, (await adb.Sync()).Code);
            Assert.Equal("", await adb.GetSerial());
            Assert.Equal(CmdErrCode.Error, (await burner.ResetDevice()).Code);
        }
    }
}
