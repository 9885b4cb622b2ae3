/*
 * Runs M8ApiService against FakeM8 through a pair of pseudo-terminals that socat links into a
 * temporary folder. The service's serial frames reach a reader thread that answers them from
 * in-memory files, records and a checksum table. Each test first sets that state on _device, then
 * calls the service and checks what it returned and what the device now holds. The static helpers
 * build seeded file sets, their checksum tables and local copies, and M9DeviceTests imports them.
 * The constructor must see both pty links before FakeM8 opens one end and the service the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Services.M8;
using Xunit;

namespace RALNOVIA.Tests
{
    /// <summary>
    /// M8ApiService on one end of a socat pseudo-terminal pair, a played M8 on the other.
    /// </summary>
    public class M8DeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and socat
        /// pair. Dispose deletes the folder with everything in it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("m8-").FullName;
        private readonly Process _socat;
        private readonly FakeM8 _device;
        private readonly M8ApiService _service = new M8ApiService();

        public M8DeviceTests()
        {
            // Each request blocks a pool thread until the port's DataReceived, itself run on the
            // pool, hands the reply over. With two cores and other test classes running, the pool
            // starts too small and grows slowly, and replies come after the service's 1 s waits.
            ThreadPool.GetMinThreads(out int workers, out int ports);
            // Only the worker minimum is raised, to at least 16. The I/O completion minimum stays
            // as it was.
            ThreadPool.SetMinThreads(Math.Max(workers, 16), ports);
            string host = Path.Combine(_dir, "host"), m8 = Path.Combine(_dir, "m8");
            // socat creates two raw pseudo-terminals without echo and symlinks them at host and
            // m8. Bytes written to one come out of the other until Dispose kills the process.
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={host} pty,raw,echo=0,link={m8}");
            try
            {
                // socat makes the links some time after it starts, so opening either path earlier
                // would fail. Until gives up after 20 s.
                Until(() => File.Exists(host) && File.Exists(m8));
                _device = new FakeM8(m8);
                // As HomeM8ViewModel: Start with the port name the USB handler gave.
                _service.Start(host);
            }
            catch
            {
                // A throwing constructor hands no object back, so nothing else could dispose it.
                // This stops socat and removes the folder before the exception goes on.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // The order matters. Killing socat closes the ptys, which ends FakeM8's blocking read,
            // and only then can its thread be joined and the folder removed.
            _service.Stop();
            _socat.Kill();
            _socat.WaitForExit();
            _socat.Dispose();
            // This is null when the constructor failed before FakeM8 was made.
            _device?.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task UpgradeLeavesDeviceWithLocalFilesAndTable()
        {
            // With six kept files the device holds eight: the kept ones, \old.bin and
            // \sub\big.bin. The local set also holds eight: the kept ones, a changed \sub\big.bin
            // and \new.bin.
            var (deviceFiles, localFiles) = Firmware(6);
            foreach (var file in deviceFiles)
            {
                _device.Files[file.Key] = file.Value;
            }
            _device.Table = Table(deviceFiles);
            // Records are seven bytes each. The expected strings join the first four as decimals
            // (1, 2, 10, 3 gives 12103) and read the last three big-endian (0x010203 = 66051,
            // 0x00002A = 42).
            _device.Records.Add([1, 2, 10, 3, 0x01, 0x02, 0x03]);
            _device.Records.Add([9, 0, 0, 1, 0x00, 0x00, 0x2A]);
            string localDir = Path.Combine(_dir, "M8");
            // The local table is built from the local files. It therefore differs from the
            // device's table only in \sub\big.bin's sum, \old.bin and \new.bin.
            string localCrcPath = WriteLocal(localDir, localFiles);

            // The steps of HomeM8ViewModel.GetDeviceInfo and UpdateFileToDevice, in order.
            Assert.Equal("12AB007F", await _service.Reset(false));
            var records = await _service.ReadTestRecord();
            Assert.Equal(new[] { "12103:66051", "9001:42" }, records.Select(x => $"{x.ProductType}:{x.Count}"));
            var progress = new List<double>();
            // Progress here must end at 100 once the table has been read.
            var deviceCrc = await _service.ReadCRCFile(progress.Add);
            Assert.Equal(100, progress.Last());
            // The tables differ in three paths: \sub\big.bin and \new.bin are to be sent and
            // \old.bin removed. The kept files match and are not touched.
            var updates = CRCFileHelper.CompareCRCFile(deviceCrc, CRCFileHelper.GetCRCByFile(localCrcPath));
            Assert.Equal(3, updates.Count);
            foreach (var update in updates)
            {
                // The key is the device path with its leading backslash; LocalPath maps it onto
                // the local folder.
                bool done = update.Value == CrcFileMode.Update
                    ? await _service.UpdateFile(update.Key, LocalPath(localDir, update.Key), null)
                    : await _service.DeleteFile(update.Key);
                Assert.True(done, update.Key);
            }
            // FakeM8 replaces Table only when a complete final 0x77 frame arrives.
            Assert.True(await _service.UpdateCRCFile(localCrcPath, null));
            Assert.True(await _service.DeleteTestRecord());
            // The second reset is expected to return an empty string, not the four reply bytes.
            Assert.Equal("", await _service.Reset(true));

            // 0x68 frames get no reply and are counted on the reader thread, so the test waits
            // until both Reset calls have been counted before checking the final state.
            Until(() => _device.Resets == 2);
            // Sorting by key makes the comparison independent of dictionary order.
            Assert.Equal(localFiles.OrderBy(x => x.Key), _device.Files.OrderBy(x => x.Key));
            Assert.Equal(File.ReadAllBytes(localCrcPath), _device.Table);
            Assert.Empty(_device.Records);
            // FileTime comes from the last 0x6E or 0x75 header, so this holds only if that header
            // carried a time from the last five minutes.
            Assert.InRange(_device.FileTime, DateTime.Now.AddMinutes(-5), DateTime.Now);
        }

        [Fact]
        public async Task ChunkAnsweredWithZeroFailsUpdate()
        {
            // Every 0x6F frame gets a 0x00 reply. 0x2801 bytes is one byte past a 0x2800-byte
            // chunk, so the upload needs more than one frame.
            _device.Rejected = 0x6F;
            string path = Path.Combine(_dir, "big.bin");
            File.WriteAllBytes(path, Data(0x2800 + 1, 7));

            Assert.False(await _service.UpdateFile(@"\big.bin", path, null));
            // The device stores a file only when the final frame completes the announced size, so
            // nothing is kept.
            Assert.Empty(_device.Files);
        }

        [Fact]
        public async Task MissingRecordFrameGivesNoRecord()
        {
            _device.Records.Add([1, 2, 10, 3, 0x01, 0x02, 0x03]);
            // The device announces two records but sends one. The service's wait for the second
            // runs out, and only the first is returned.
            _device.RecordCount = 2;

            var records = await _service.ReadTestRecord();
            Assert.Equal(new[] { "12103:66051" }, records.Select(x => $"{x.ProductType}:{x.Count}"));
        }

        [Fact]
        public async Task MissingTableChunkGivesNoTable()
        {
            _device.Table = Table(Firmware(6).Device);
            // Chunk requests are answered until the running offset reaches 64 + 128 = 192; after
            // that none are. ReadCRCFile then gives null rather than a partial table.
            _device.TableCut = 64 + 128;

            Assert.Null(await _service.ReadCRCFile(null));
        }

        #region 共用：升级数据
        /// <summary>
        /// Files of a device and the local files that replace them: kept files alike on both,
        /// \old.bin only on the device, \sub\big.bin changed (over two 0x2800-byte chunks and in
        /// several 512-byte packets), \new.bin only local.
        /// </summary>
        internal static (Dictionary<string, byte[]> Device, Dictionary<string, byte[]> Local) Firmware(int kept)
        {
            var device = new Dictionary<string, byte[]>();
            for (int i = 0; i < kept; i++)
            {
                device[$@"\keep{i}.bin"] = Data(100 + i, i);
            }
            // The copy shares the kept byte arrays, so kept files are identical on both sides.
            // Only the entries set after it differ.
            var local = new Dictionary<string, byte[]>(device);
            device[@"\old.bin"] = Data(200, 50);
            device[@"\sub\big.bin"] = Data(300, 51);
            // This is 0x2800 * 2 + 999 = 21479 bytes: chunks of 10240, 10240 and 999.
            local[@"\sub\big.bin"] = Data(0x2800 * 2 + 999, 52);
            local[@"\new.bin"] = Data(1000, 53);
            return (device, local);
        }

        internal static byte[] Data(int size, int seed)
        {
            var data = new byte[size];
            // A seeded Random gives the same bytes for the same size and seed, so content can be
            // rebuilt identically.
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// A checksum table of the files, with the byte sum standing for each file's checksum.
        /// </summary>
        internal static byte[] Table(Dictionary<string, byte[]> files)
        {
            // Entries follow the dictionary's order. Each sum is computed as an int and cast, so
            // equal contents always give equal entries.
            return CRCFileTests.Header()
                .Concat(files.SelectMany(x => CRCFileTests.Entry(x.Key, (uint)x.Value.Sum(b => b))))
                .ToArray();
        }

        internal static byte[] BigEndian(int value)
        {
            // The most significant byte comes first: 0x00012345 gives 00 01 23 45. Each cast keeps
            // the low eight bits of its shift.
            return [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
        }

        internal static string LocalPath(string dir, string name)
        {
            // Trimming the leading '\' matters. After the separator swap it would make the name
            // rooted, and Path.Combine would drop dir. With it gone, \sub\big.bin becomes
            // dir/sub/big.bin on Linux.
            return Path.Combine(dir, name.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Writes the files and their FileCrc.crc into dir and returns the table's path.
        /// </summary>
        internal static string WriteLocal(string dir, Dictionary<string, byte[]> files)
        {
            foreach (var file in files)
            {
                string path = LocalPath(dir, file.Key);
                // This creates folders such as sub before nested files are written.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, file.Value);
            }
            string crcPath = Path.Combine(dir, "FileCrc.crc");
            // The table is built from the same dictionary, so it lists exactly the written files
            // and not FileCrc.crc itself.
            File.WriteAllBytes(crcPath, Table(files));
            return crcPath;
        }

        private static void Until(Func<bool> condition)
        {
            // Polls every 20 ms and fails with "timed out" once 20 s pass without the condition
            // holding.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(20);
            }
        }
        #endregion

        /// <summary>
        /// Plays an M8: reads frames (head, command, 2-byte big-endian length, payload) and answers
        /// each as M8ApiService parses it, byte 7 being 0x01 for accepted.
        /// </summary>
        private sealed class FakeM8 : IDisposable
        {
            /// <summary>
            /// Maps device paths to contents. Only a complete 0x70 upload adds a file and only a
            /// 0x7C frame removes one.
            /// </summary>
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            /// <summary>
            /// Seven-byte records, sent one frame each on 0x6D and emptied by 0x6C.
            /// </summary>
            public readonly List<byte[]> Records = new List<byte[]>();
            /// <summary>
            /// Starts as a header with no entries. 0x71 and 0x72 read it, and a complete 0x77
            /// upload replaces it.
            /// </summary>
            public byte[] Table = CRCFileTests.Header();
            /// <summary>
            /// The command answered with 0x00 whatever it is. The default 0 matches none of the
            /// commands the switch acts on.
            /// </summary>
            public byte Rejected;
            /// <summary>
            /// The record count sent instead of the real one, and the table offset from which
            /// chunk requests go unanswered.
            /// </summary>
            public byte? RecordCount;
            /// <summary>
            /// int.MaxValue means no cut.
            /// </summary>
            public int TableCut = int.MaxValue;
            /// <summary>
            /// Marked volatile because the test thread polls it while the reader thread increments
            /// it.
            /// </summary>
            public volatile int Resets;
            public DateTime FileTime;
            private readonly FileStream _port;
            private readonly Thread _thread;
            /// <summary>
            /// _tableOffset is the next table byte a 0x72 request returns. _size and _path describe
            /// the upload in progress, whose bytes _incoming collects.
            /// </summary>
            private int _tableOffset, _size;
            private string _path;
            private List<byte> _incoming;

            public FakeM8(string portName)
            {
                // A buffer size of 0 turns off FileStream buffering, so each reply reaches the pty
                // at once without a flush.
                _port = new FileStream(portName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                // It is a background thread, so a read that never returns cannot keep the test
                // process alive.
                _thread = new Thread(Run) { IsBackground = true };
                _thread.Start();
            }

            /// <summary>
            /// Called after socat is gone, which ends the read.
            /// </summary>
            public void Dispose()
            {
                // The join is bounded to 10 s; the port is closed afterwards either way.
                _thread.Join(TimeSpan.FromSeconds(10));
                _port.Dispose();
            }

            private void Run()
            {
                var buffer = new List<byte>();
                // One read returns whatever the pty holds, which may be part of a frame or several
                // frames.
                var chunk = new byte[0x10000];
                try
                {
                    int count;
                    while ((count = _port.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        buffer.AddRange(chunk.Take(count));
                        // This loops while a whole frame is buffered: 7 header bytes plus the
                        // big-endian length in bytes 5 and 6. For example, 0x02 0x00 needs 7 + 512
                        // = 519 bytes.
                        while (buffer.Count >= 7 && buffer.Count >= 7 + (buffer[5] << 8 | buffer[6]))
                        {
                            int length = buffer[5] << 8 | buffer[6];
                            // A buffer that does not start with the head loses one byte at a time
                            // until a head lines up again.
                            if (buffer.Take(4).SequenceEqual(M8Head))
                            {
                                // Answer runs on this thread, so frames are handled strictly one
                                // after another, including the 300 ms pauses between records.
                                Answer(buffer[4], buffer.GetRange(7, length).ToArray());
                                buffer.RemoveRange(0, 7 + length);
                            }
                            else
                            {
                                buffer.RemoveAt(0);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // The pty closed, or a frame came out of order: the device stops answering.
                }
            }

            private void Answer(byte cmd, byte[] data)
            {
                // This is checked before the switch, so the rejected command is not acted on and
                // gets only a one-byte 0x00 reply.
                if (cmd == Rejected)
                {
                    Send(cmd, 0x00);
                    return;
                }
                switch (cmd)
                {
                    case 0x68:
                        // 0x68 is only counted and nothing is sent back.
                        Resets++;
                        return;
                    case 0x01:
                        // These four bytes come back from Reset as "12AB007F".
                        Send(cmd, 0x12, 0xAB, 0x00, 0x7F);
                        return;
                    case 0x6D:
                        // The first frame carries the one-byte count, then one frame follows per
                        // record. RecordCount overrides only the count.
                        Send(cmd, RecordCount ?? (byte)Records.Count);
                        foreach (var record in Records)
                        {
                            // A record at a time: the service keeps one frame in its slot and
                            // takes one per wait.
                            Thread.Sleep(300);
                            Send(cmd, record);
                        }
                        return;
                    case 0x71:
                        // Each 0x71 restarts the read. It sends 0x01, the table length big-endian
                        // and the first 64 bytes, and later 0x72 requests continue from byte 64.
                        _tableOffset = 64;
                        Send(cmd, [0x01, .. BigEndian(Table.Length), .. Table.Take(64)]);
                        return;
                    case 0x72:
                        // Past the cut the request is dropped without a reply, so the service's
                        // wait runs out.
                        if (_tableOffset >= TableCut)
                        {
                            return;
                        }
                        // The request payload is a big-endian two-byte count. The offset always
                        // advances by the full count, so near the end the reply is shorter: a
                        // 200-byte table at offset 192 with a count of 128 returns 8 bytes.
                        int length = data[0] << 8 | data[1];
                        Send(cmd, Table.Skip(_tableOffset).Take(length).ToArray());
                        _tableOffset += length;
                        return;
                    case 0x6E:
                    case 0x75:
                        // The header payload is a 4-byte big-endian total size, a 4-byte FAT time,
                        // then the UTF-8 path. 0x75 is read the same way, though its path is never
                        // used.
                        _size = data[0] << 24 | data[1] << 16 | data[2] << 8 | data[3];
                        _path = Encoding.UTF8.GetString(data, 8, data.Length - 8);
                        // Bytes 4 to 7: the file time in FAT form, as FatFs keeps it.
                        int fat = data[4] << 24 | data[5] << 16 | data[6] << 8 | data[7];
                        // From high to low the fields are: 7-bit years after 1980, 4-bit month,
                        // 5-bit day, 5-bit hour, 6-bit minute, and 5-bit halved seconds. For
                        // example, a low field of 29 gives 58 seconds.
                        FileTime = new DateTime((fat >> 25 & 0x7F) + 1980, fat >> 21 & 0xF, fat >> 16 & 0x1F, fat >> 11 & 0x1F, fat >> 5 & 0x3F, (fat & 0x1F) * 2);
                        // A new header drops any unfinished upload.
                        _incoming = new List<byte>();
                        break;
                    case 0x6F:
                    case 0x76:
                        // Middle chunks are appended and then accepted with 0x01 after the switch.
                        _incoming.AddRange(data);
                        break;
                    case 0x70:
                    case 0x77:
                        _incoming.AddRange(data);
                        // The final chunk must bring the total to exactly the announced size.
                        // Otherwise the device answers 0x00 and stores nothing.
                        if (_incoming.Count != _size)
                        {
                            Send(cmd, 0x00);
                            return;
                        }
                        if (cmd == 0x70)
                        {
                            Files[_path] = _incoming.ToArray();
                        }
                        else
                        {
                            Table = _incoming.ToArray();
                        }
                        break;
                    case 0x7C:
                        // The payload is the whole UTF-8 path. Removing an absent path still gets
                        // 0x01.
                        Files.Remove(Encoding.UTF8.GetString(data));
                        break;
                    case 0x6C:
                        Records.Clear();
                        break;
                }
                // Cases that break out of the switch, and any command it does not list, are
                // accepted with 0x01.
                Send(cmd, 0x01);
            }

            private void Send(byte cmd, params byte[] data)
            {
                // Frames use the layout the reader parses: head, command, two-byte big-endian
                // length, then the data.
                byte[] frame = [.. M8Head, cmd, (byte)(data.Length >> 8), (byte)data.Length, .. data];
                _port.Write(frame, 0, frame.Length);
            }

            private static readonly byte[] M8Head = [0xA5, 0x5A, 0x78, 0x87];
        }
    }
}
