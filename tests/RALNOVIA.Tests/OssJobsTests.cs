/*
 * Tests OssService against objects kept as files under a temporary root, which the OSS_STUB_ROOT
 * variable points to, laid out as endpoint, bucket, then key. It also tests how ModelTypeViewModel
 * turns workbooks written here with NPOI into brand tables and switches machine type and language.
 * The constructor redirects the variable; Dispose restores it and the saved OssArea, then removes
 * the root. These tests change process-wide state (an environment variable, Settings.Default,
 * LanguageHelper.IsChinese), so the class sits in the "Global" collection, where xUnit runs it one
 * test at a time with that collection's other classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Modules.ModuleModelType.Entities;
using RALNOVIA.UpdateAssistant.Modules.ModuleModelType.ViewModels;
using RALNOVIA.UpdateAssistant.Properties;
using RALNOVIA.UpdateAssistant.Services;
using RALNOVIA.UpdateAssistant.Styles.Langs;
using Xunit;

namespace RALNOVIA.Tests
{
    /// <summary>
    /// Firmware sync through OssService with the OSS stand-in's folder in a temporary root, and the
    /// model tables parsed from a workbook written here and shown by machine type and language.
    /// </summary>
    [Collection("Global")]
    public class OssJobsTests : IDisposable
    {
        /// <summary>
        /// These are the endpoint folder names under the root. OssArea "CN" reads the first and
        /// "TH" the second, as OssAreaChoosesTheEndpointFolder checks.
        /// </summary>
        private const string Shenzhen = "oss-cn-shenzhen.aliyuncs.com";
        private const string HongKong = "oss-cn-hongkong.aliyuncs.com";
        private const string Bucket = "mx-cn-sz";

        /// <summary>
        /// The root is unique per test and made only by PutObject or WriteWorkbook, which is why
        /// Dispose checks that it exists.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "ralnovia-oss-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These are the values before the test; Dispose puts them back.
        /// </summary>
        private readonly string _stubRoot = Environment.GetEnvironmentVariable("OSS_STUB_ROOT");
        private readonly string _ossArea = Settings.Default.OssArea;

        public OssJobsTests()
        {
            Environment.SetEnvironmentVariable("OSS_STUB_ROOT", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OSS_STUB_ROOT", _stubRoot);
            Settings.Default.OssArea = _ossArea;
            if (Directory.Exists(_root))
            {
                Directory.Delete(_root, true);
            }
        }

        private void PutObject(string endpoint, string key, byte[] content)
        {
            // This mirrors the layout the service reads: root, endpoint, bucket, then the key with
            // its '/' parts as folders.
            var path = Path.Combine(_root, endpoint, Bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        private static OssService Connect(string area)
        {
            // The area is set before the service is made and Init runs; the endpoint test shows
            // Init follows it.
            Settings.Default.OssArea = area;
            var ossService = new OssService();
            ossService.Init();
            return ossService;
        }

        [Fact]
        public async Task FirmwareSyncListsEveryPageDownloadsAndReadsTheCrcTable()
        {
            for (int i = 0; i < 120; i++)
            {
                // Part i is 100 * (i + 1) bytes of value i, so part119 is 12000 bytes. With
                // FileCrc.crc that makes 121 objects under firmware/m8.
                PutObject(Shenzhen, $"firmware/m8/part{i:D3}.bin", Enumerable.Repeat((byte)i, 100 * (i + 1)).ToArray());
            }
            PutObject(Shenzhen, "firmware/m8/FileCrc.crc", CRCFileTests.Header().Concat(CRCFileTests.Entry(@"\part000.bin", 0x11223344)).ToArray());
            // This object lies outside the m8 prefix, so it must not appear in that listing.
            PutObject(Shenzhen, "firmware/m9/other.bin", [1]);
            var ossService = Connect("CN");

            var list = await ossService.ListObjectsAsync(Bucket, "firmware/m8");
            // Distinct keys are counted, so an object listed twice or left out changes the count
            // from 121.
            Assert.Equal(121, list.Select(o => o.Key).Distinct().Count());
            Assert.Contains(list, o => o.Key == "firmware/m8/part119.bin");

            var local = Path.Combine(_root, "local", "m8");
            var progress = new List<double>();
            var part = list.Single(o => o.Key == "firmware/m8/part119.bin");
            Assert.True(await ossService.DownloadFileAsync(part.Key, Path.Combine(local, "part119.bin"), Bucket, progress.Add));
            // The listed ETag must equal the MD5 of the downloaded file as HashHelper gives it.
            Assert.Equal(part.ETag, HashHelper.GetFileMD5(Path.Combine(local, "part119.bin")));
            // Progress here runs from 0 to 1.
            Assert.Equal(0, progress.First());
            Assert.Equal(1, progress.Last());
            // A missing key gives false rather than an exception.
            Assert.False(await ossService.DownloadFileAsync("firmware/m8/missing.bin", Path.Combine(local, "missing.bin"), Bucket));

            Assert.True(await ossService.DownloadFileAsync("firmware/m8/FileCrc.crc", Path.Combine(local, "FileCrc.crc"), Bucket));
            // The table downloaded from the bucket parses back to the entry written above.
            Assert.Equal(0x11223344u, CRCFileHelper.GetCRCByFile(Path.Combine(local, "FileCrc.crc")).FileData[@"\part000.bin"]);

            // The prefix "part05" matches part050 to part059, and the test expects the lowest,
            // part050.
            Assert.Equal("firmware/m8/part050.bin", (await ossService.FindObjectAsync(Bucket, "firmware/m8/part05")).Key);
            Assert.Null(await ossService.FindObjectAsync(Bucket, "firmware/m7"));
        }

        [Fact]
        public async Task OssAreaChoosesTheEndpointFolder()
        {
            PutObject(Shenzhen, "firmware/m8/sz.bin", [1]);
            PutObject(HongKong, "firmware/m8/hk.bin", [2]);

            var shenzhen = await Connect("CN").ListObjectsAsync(Bucket, "firmware/m8");
            var hongKong = await Connect("TH").ListObjectsAsync(Bucket, "firmware/m8");

            Assert.Equal(["firmware/m8/sz.bin"], shenzhen.Select(o => o.Key));
            Assert.Equal(["firmware/m8/hk.bin"], hongKong.Select(o => o.Key));
        }

        /// <summary>
        /// Three rows; every column holds "row-column" except the dropped one. Cell A2 is rich text
        /// with a red first run, B2 a number, C2 a solid fill; D3 is missing. With a gap, the third
        /// row is written as row 4 and row 3 is left out.
        /// </summary>
        private string WriteWorkbook(string name, int dropped, bool gap = false)
        {
            var path = Path.Combine(_root, name);
            Directory.CreateDirectory(_root);
            using var workbook = new XSSFWorkbook();
            var sheet = workbook.CreateSheet();
            for (int r = 0; r < 3; r++)
            {
                // With gap, the third row lands at index 3 (row 4) and index 2 stays empty.
                var row = sheet.CreateRow(gap && r == 2 ? 3 : r);
                // The columns run from 0 to dropped + 3, so dropped = 30 gives 34 columns, with
                // "note" in column 30.
                for (int c = 0; c <= dropped + 3; c++)
                {
                    // This skips row index 2, column 3: cell D3.
                    if (r != 2 || c != 3)
                    {
                        row.CreateCell(c).SetCellValue(c == dropped ? "note" : $"{r}-{c}");
                    }
                }
            }
            var red = (XSSFFont)workbook.CreateFont();
            red.SetColor(new XSSFColor(new byte[] { 0xFF, 0x00, 0x00 }));
            var rich = new XSSFRichTextString("Red plain");
            // The font covers characters 0 to 2, so the text splits into the runs "Red" and "
            // plain".
            rich.ApplyFont(0, 3, red);
            sheet.GetRow(1).GetCell(0).SetCellValue(rich);
            sheet.GetRow(1).GetCell(1).SetCellValue(12.5);
            var fill = (XSSFCellStyle)workbook.CreateCellStyle();
            fill.SetFillForegroundColor(new XSSFColor(new byte[] { 0x12, 0x34, 0x56 }));
            fill.FillPattern = FillPattern.SolidForeground;
            sheet.GetRow(1).GetCell(2).CellStyle = fill;
            using var stream = File.Create(path);
            workbook.Write(stream);
            return path;
        }

        /// <summary>
        /// Takes the first run's text of each cell, or null for an absent cell.
        /// </summary>
        private static string[] Texts(ProductModelRow row) => row.Cells.Select(c => c?.Contents[0].Text).ToArray();

        [Fact]
        public void M8WorkbookBecomesBrandTablesAndIsCachedAsJson()
        {
            // With column 30 dropped, the test expects ten tables from columns 0 to 29, three
            // each, and an eleventh from columns 31 to 33.
            var path = WriteWorkbook("M8_models.xlsx", 30);
            var viewModel = new ModelTypeViewModel(new OssService());

            var items = viewModel.GetProductModelListNew(path);

            Assert.Equal(11, items.Count);
            Assert.Equal(("Apple系列", "Apple Series", "#D4E5FF"), (items[0].Name, items[0].NameEN, items[0].Background));
            Assert.Equal(["0-0", "0-1", "0-2"], Texts(items[0].Header));
            // The first table has two data rows. The second keeps one, since its columns 3 to 5
            // lack D3 in the third row.
            Assert.Equal(2, items[0].Rows.Count);
            var cells = items[0].Rows[0].Cells;
            // Run colours come from the font: red gives #FF0000 and the default gives #000000.
            Assert.Equal([("Red", "#FF0000"), (" plain", "#000000")], cells[0].Contents.Select(t => (t.Text, t.Foreground)));
            Assert.Equal("12.5", cells[1].Contents.Single().Text);
            // A cell without fill gets #FFFFFF; C2's solid fill gives #123456.
            Assert.Equal(("#FFFFFF", "#123456"), (cells[1].Background, cells[2].Background));
            Assert.Equal(["1-3", "1-4", "1-5"], Texts(items[1].Rows.Single()));
            Assert.Equal(("其他", "Other Series", "#CDB2FF"), (items[10].Name, items[10].NameEN, items[10].Background));
            Assert.Equal(["0-31", "0-32", "0-33"], Texts(items[10].Header));

            // Parsing writes a JSON cache next to the workbook, named after it.
            Assert.True(File.Exists(Path.Combine(_root, "M8_models.json")));
            File.Delete(path);
            // With the workbook deleted, the second call must come from the cache and serialize to
            // the same text.
            Assert.Equal(JsonConvert.SerializeObject(items), JsonConvert.SerializeObject(viewModel.GetProductModelListNew(path)));
        }

        [Fact]
        public void M3WorkbookSwapsInLenovoAndOtherAfterColumn21()
        {
            // With column 21 dropped, seven tables come from columns 0 to 20 and an eighth from 22
            // to 24.
            var items = new ModelTypeViewModel(new OssService()).GetProductModelListNew(WriteWorkbook("M3_models.xlsx", 21));

            Assert.Equal(8, items.Count);
            Assert.Equal(("OPPO系列", "#67B369"), (items[5].Name, items[5].Background));
            // The seventh and eighth tables must carry the names and colours checked here.
            Assert.Equal(("联想系列", "Lenovo Series", "#B2F0FF"), (items[6].Name, items[6].NameEN, items[6].Background));
            Assert.Equal(("其他", "Other Series", "#CDB2FF"), (items[7].Name, items[7].NameEN, items[7].Background));
            Assert.Equal(["0-22", "0-23", "0-24"], Texts(items[7].Header));
        }

        [Fact]
        public void BlankRowBetweenDataRowsIsSkipped()
        {
            // The empty index 2 is skipped. The row written at index 3 becomes the first table's
            // second row, and the second table still has one row.
            var items = new ModelTypeViewModel(new OssService()).GetProductModelListNew(WriteWorkbook("M8_gap.xlsx", 30, gap: true));

            Assert.Equal(11, items.Count);
            Assert.Equal(["2-0", "2-1", "2-2"], Texts(items[0].Rows[1]));
            Assert.Equal(["1-3", "1-4", "1-5"], Texts(items[1].Rows.Single()));
        }

        /// <summary>
        /// A minimal brand table with an empty header and no rows.
        /// </summary>
        private static ProductModelItem Brand(string name) => new() { Name = name, NameEN = name + " EN", Header = new() { Cells = [] }, Rows = [] };

        [Fact]
        public void SwitchingMachineTypeShowsTheNewTypesFirstBrand()
        {
            var viewModel = new ModelTypeViewModel(new OssService()) { M3DataItems = [Brand("M3")], M8DataItems = [Brand("M8")] };
            viewModel.ModelIndex = 0;

            viewModel.SelectedModelIndex = 0;

            // After ModelIndex 0 and SelectedModelIndex 0, Header must be the first M3 table's own
            // header object, not a copy.
            Assert.Same(viewModel.M3DataItems[0].Header, viewModel.Header);
        }

        [Fact]
        public void LanguageRoundTripKeepsTheChineseNames()
        {
            var viewModel = new ModelTypeViewModel(new OssService()) { M8DataItems = [Brand("苹果系列")] };
            viewModel.ModelIndex = 0;
            // LanguageChanged is non-public, so reflection calls it with a null first argument and
            // the flag.
            var languageChanged = typeof(ModelTypeViewModel).GetMethod("LanguageChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                // The calls switch to English first, then back to Chinese. MachineModel must end
                // on the Chinese name again.
                foreach (var chinese in new[] { false, true })
                {
                    LanguageHelper.IsChinese = chinese;
                    languageChanged.Invoke(viewModel, [null, chinese]);
                }
            }
            finally
            {
                // IsChinese is static and other tests see it, so it is set to true even when a
                // call throws.
                LanguageHelper.IsChinese = true;
            }

            Assert.Equal("苹果系列", viewModel.MachineModel);
        }
    }
}
