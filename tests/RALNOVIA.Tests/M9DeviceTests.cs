/*
 * Runs M9ApiService against FakeM9, which is attached through UsbStandIn before the service's
 * Start picks the first device. The service's 512-byte packets reach Receive, and FakeM9 answers
 * through Reply. FakeM9 keeps files, records and a checksum table in memory. An upload's header
 * packet carries its size, and the packets after it count as raw data until that size is reached.
 * Tests set the device's state, call the service in the view model's order, and compare results
 * and device state; file, table and path helpers come from M8DeviceTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CyUSB;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Services.M9;
using Xunit;
using static RALNOVIA.Tests.M8DeviceTests;

namespace RALNOVIA.Tests
{
    /// <summary>
    /// M9ApiService through the CyUSB stand-in, with a played M9 attached.
    /// </summary>
    public class M9DeviceTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("m9-").FullName;
        /// <summary>
        /// Each test gets a fresh device. The constructor attaches it before Start, because a
        /// service started with nothing attached has no device, as WithoutDeviceEveryCallFails
        /// shows.
        /// </summary>
        private readonly FakeM9 _device = new FakeM9();
        private readonly M9ApiService _service = new M9ApiService();

        public M9DeviceTests()
        {
            UsbStandIn.Attach(_device);
            // As HomeM9ViewModel: Start lists the devices and keeps the first.
            _service.Start();
        }

        public void Dispose()
        {
            UsbStandIn.Detach();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task UpgradeLeavesDeviceWithLocalFilesAndTable()
        {
            // Nine entries: the device's table comes in the 0x72 reply and two raw reads, and the
            // local one goes in three packets.
            var (deviceFiles, localFiles) = Firmware(7);
            foreach (var file in deviceFiles)
            {
                _device.Files[file.Key] = file.Value;
            }
            _device.Table = Table(deviceFiles);
            _device.Records.Add([1, 2, 10, 3, 0x01, 0x02, 0x03]);
            _device.Records.Add([9, 0, 0, 1, 0x00, 0x00, 0x2A]);
            string localDir = Path.Combine(_dir, "M9");
            string localCrcPath = WriteLocal(localDir, localFiles);

            // The steps of HomeM9ViewModel.GetDeviceInfo and UpdateFileToDevice, in order.
            Assert.Equal("12AB007F", await _service.Reset());
            var records = await _service.ReadTestRecord();
            Assert.Equal(new[] { "12103:66051", "9001:42" }, records.Select(x => $"{x.ProductType}:{x.Count}"));
            var deviceCrc = await _service.ReadCRCFile();
            // Only the keys are compared. The parsed table must list the seven kept files plus
            // \old.bin and \sub\big.bin.
            Assert.Equal(deviceFiles.Keys.Order(), deviceCrc.FileData.Keys.Order());
            var updates = CRCFileHelper.CompareCRCFile(deviceCrc, CRCFileHelper.GetCRCByFile(localCrcPath));
            // There are three changes, as in the M8 test: two uploads and \old.bin removed.
            Assert.Equal(3, updates.Count);
            foreach (var update in updates)
            {
                bool done = update.Value == CrcFileMode.Update
                    ? await _service.UpdateFile(update.Key, LocalPath(localDir, update.Key), null)
                    : await _service.DeleteFile(update.Key);
                Assert.True(done, update.Key);
            }
            Assert.True(await _service.UpdateCRCFile(localCrcPath));

            Assert.Equal(localFiles.OrderBy(x => x.Key), _device.Files.OrderBy(x => x.Key));
            Assert.Equal(File.ReadAllBytes(localCrcPath), _device.Table);
        }

        [Fact]
        public async Task ReplyWithOtherChecksumFailsUpdate()
        {
            // Each file reply's sum comes back one too high. The service reports failure although
            // the device has already stored the file.
            _device.ChecksumSkew = 1;
            string path = Path.Combine(_dir, "a.bin");
            // At 1500 bytes the file needs more than one 512-byte packet.
            File.WriteAllBytes(path, Data(1500, 8));

            Assert.False(await _service.UpdateFile(@"\a.bin", path, null));
        }

        [Fact]
        public async Task ProgressThatThrowsFailsUpdate()
        {
            string path = Path.Combine(_dir, "a.bin");
            File.WriteAllBytes(path, Data(1500, 8));

            // The callback throws, and the service is expected to report false rather than let the
            // exception out.
            Assert.False(await _service.UpdateFile(@"\a.bin", path, _ => throw new IOException("progress")));
        }

        [Fact]
        public async Task TableInOnePacketIsAnsweredBeforeNextCommand()
        {
            // Three entries and the header fit in the first packet.
            string path = WriteLocal(_dir, Firmware(1).Local);

            Assert.True(await _service.UpdateCRCFile(path));
            Assert.Equal(File.ReadAllBytes(path), _device.Table);
            // A correct reset reply shows that UpdateCRCFile consumed the 0x75 reply instead of
            // leaving it to be read as the reset's answer.
            Assert.Equal("12AB007F", await _service.Reset());
        }

        [Fact]
        public async Task WithoutDeviceEveryCallFails()
        {
            // Detaching before a new service starts means it finds no device. The constructor's
            // _service is not used here.
            UsbStandIn.Detach();
            var service = new M9ApiService();
            service.Start();
            string path = Path.Combine(_dir, "a.bin");
            File.WriteAllBytes(path, Data(1500, 8));

            // Without a device, queries return null and actions return false.
            Assert.Null(await service.Reset());
            Assert.Null(await service.ReadTestRecord());
            Assert.Null(await service.ReadCRCFile());
            Assert.False(await service.UpdateFile(@"\a.bin", path, null));
            Assert.False(await service.DeleteFile(@"\a.bin"));
            Assert.False(await service.UpdateCRCFile(path));
        }

        /// <summary>
        /// Plays an M9: 512-byte packets (head, command, 4-byte big-endian length, payload), and a
        /// file or table goes on in raw packets after its first. Paths are read as FatFs reads
        /// them: "0:" names the default drive and '/' and '\' both part folders.
        /// </summary>
        private sealed class FakeM9 : PlayedDevice
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly List<byte[]> Records = new List<byte[]>();
            public byte[] Table = CRCFileTests.Header();
            /// <summary>
            /// Added to each file's byte sum before the sum is sent back.
            /// </summary>
            public int ChecksumSkew;
            /// <summary>
            /// _cmd picks the reply once the data is complete. While _incoming is non-null, every
            /// packet counts as upload data.
            /// </summary>
            private byte _cmd;
            private int _size;
            private string _path;
            private List<byte> _incoming;

            protected override void Receive(byte[] packet)
            {
                // During an upload every packet is data from offset 0, even one that starts with
                // the head bytes.
                if (_incoming != null)
                {
                    Take(packet, 0);
                    return;
                }
                // Outside an upload, packets of another length or without the head are ignored
                // without a reply.
                if (packet.Length != 512 || !packet.Take(4).SequenceEqual(M9Head))
                {
                    return;
                }
                // This is the big-endian payload length in bytes 5 to 8; only the 0x7C case uses
                // it.
                int length = ReadInt(packet, 5);
                switch (packet[4])
                {
                    case 0x68:
                        // The reply carries command byte 0x01, not 0x68, with 12 AB 00 7F as its
                        // payload.
                        Reply(Packet(0x01, 0x12, 0xAB, 0x00, 0x7F));
                        break;
                    case 0x6D:
                        // One packet carries everything: a zero byte, the count, then the
                        // seven-byte records back to back. Two records make a 16-byte payload.
                        Reply(Packet(0x6D, [0, (byte)Records.Count, .. Records.SelectMany(x => x)]));
                        break;
                    case 0x71:
                        Reply(Packet(0x71, [0x01, .. BigEndian(Table.Length), .. Table.Take(64)]));
                        break;
                    case 0x72:
                        // Bytes 9 to 12 of the request give the count wanted after the first 64.
                        // The first 503 bytes (512 minus the 9-byte header) go in the 0x72 packet
                        // and the rest in raw zero-padded 512-byte packets; 1200 bytes go as 503,
                        // 512 and 185.
                        var rest = Table.Skip(64).Take(ReadInt(packet, 9)).ToArray();
                        Reply(Packet(0x72, rest.Take(503).ToArray()));
                        for (int i = 503; i < rest.Length; i += 512)
                        {
                            var raw = new byte[512];
                            rest.Skip(i).Take(512).ToArray().CopyTo(raw, 0);
                            Reply(raw);
                        }
                        break;
                    case 0x6E:
                        // A file header holds the size in bytes 9 to 12, the path length in byte
                        // 13 and the path from byte 18. File data follows the path in the same
                        // packet.
                        _path = Encoding.UTF8.GetString(packet, 18, packet[13]);
                        Begin(packet, 18 + packet[13]);
                        break;
                    case 0x75:
                        // A table header holds the size in bytes 9 to 12 and data from byte 17, so
                        // up to 495 table bytes fit in it.
                        Begin(packet, 17);
                        break;
                    case 0x7C:
                        // The path is normalized by FatPath before removal; an absent path still
                        // gets the 0x7C reply.
                        Files.Remove(FatPath(Encoding.UTF8.GetString(packet, 9, length)));
                        Reply(Packet(0x7C));
                        break;
                }
            }

            private void Begin(byte[] packet, int dataStart)
            {
                // The first packet's data may already complete a small upload.
                _cmd = packet[4];
                _size = ReadInt(packet, 9);
                _incoming = new List<byte>();
                Take(packet, dataStart);
            }

            private void Take(byte[] packet, int offset)
            {
                // Only the bytes the size still needs are taken, so the zero padding in the last
                // packet is dropped.
                _incoming.AddRange(packet.Skip(offset).Take(_size - _incoming.Count));
                if (_incoming.Count < _size)
                {
                    return;
                }
                var data = _incoming.ToArray();
                // _incoming is cleared before replying, so the next packet is parsed as a command.
                _incoming = null;
                if (_cmd == 0x75)
                {
                    Table = data;
                    Reply(Packet(0x75));
                    return;
                }
                Files[FatPath(_path)] = data;
                // The byte sum is sent as its low 16 bits, high byte first: a sum of 0x1234A gives
                // 0x23 0x4A.
                int sum = data.Sum(x => x) + ChecksumSkew;
                Reply(Packet(0x6E, (byte)(sum >> 8), (byte)sum));
            }

            private static string FatPath(string path)
            {
                // Both 0:/sub/big.bin and \sub\big.bin become \sub\big.bin, the form the test's
                // Files keys use.
                return (path.StartsWith("0:") ? path.Substring(2) : path).Replace('/', '\\');
            }

            private static int ReadInt(byte[] data, int index)
            {
                return data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3];
            }

            private static byte[] Packet(byte cmd, params byte[] payload)
            {
                // The packet is 512 zeroed bytes, with the payload starting at byte 9 after the
                // head, command and four-byte length.
                var packet = new byte[512];
                M9Head.CopyTo(packet, 0);
                packet[4] = cmd;
                BigEndian(payload.Length).CopyTo(packet, 5);
                payload.CopyTo(packet, 9);
                return packet;
            }

            private static readonly byte[] M9Head = [0xA5, 0x5A, 0x78, 0x87];
        }
    }
}
