/*
 * Drives request-and-reply exchanges with an M8 device over a serial link. It covers reset with
 * serial-number polling, the model query, reading and deleting test records, reading and writing
 * the CRC file, and writing and deleting files. Each request builds a frame with
 * M8ClientDataHelper.BuildSendData, clears the shared PacketData slot, resets packetReceivedEvent,
 * sends through M8ClientService, and then blocks in WaitOne with its own timeout. Replies come in
 * on the serial event thread through _m8Client_DataReceived, which stores the frame and sets the
 * event; CheckPacket then confirms head and command before fields are read from offset 7 on. Start
 * must run before any request, and because all requests share one slot and one event, only one
 * should wait for a reply at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;

namespace RALNOVIA.UpdateAssistant.Services.M8
{
    /// <summary>
    /// Holds one received frame split into its command and its payload.
    /// </summary>
    public class Packet
    {
        /// <summary>
        /// The command byte sits at offset 4, and Data takes every byte from offset 7 to the end,
        /// skipping the head and the two length bytes. A 10-byte frame gives 3 data bytes, and a
        /// frame shorter than 5 bytes throws on data[4].
        /// </summary>
        public Packet(byte[] data)
        {
            Command = (M8CMD)data[4];
            Data = data.Skip(7).Take(data.Length - 7).ToArray();
        }
        /// <summary>
        /// The initializer runs before the constructor body, so the BootMode default is always
        /// replaced by byte 4 of the frame.
        /// </summary>
        public M8CMD Command { get; set; } = M8CMD.BootMode;
        public byte[] Data { get; set; }
    }

    internal class M8ApiService
    {
        /// <summary>
        /// Each call to Start creates a new client; until then this field is null and any request
        /// fails on it.
        /// </summary>
        private M8ClientService _m8Client;
        /// <summary>
        /// This is an AutoResetEvent: each Set wakes a single WaitOne and then
        /// clears itself.
        /// </summary>
        private AutoResetEvent packetReceivedEvent;
        /// <summary>
        /// Last complete frame delivered by the client, head included, so reply fields are read at
        /// fixed offsets such as 7; null means no reply has come since the last clear. The serial
        /// event thread writes it and the request tasks read it.
        /// </summary>
        private byte[] PacketData;
        public M8ApiService()
        {

        }

        /// <summary>
        /// Subscribes to DataReceived before the client opens the port, so a frame arriving right
        /// after Open is not missed. If the port cannot be opened, SerialPort.Open throws to the
        /// caller.
        /// </summary>
        public void Start(string portName)
        {
            packetReceivedEvent = new AutoResetEvent(false);
            _m8Client = new M8ClientService();
            _m8Client.DataReceived += _m8Client_DataReceived;
            _m8Client.Start(portName);
        }
        public void Stop()
        {
            // Clearing the slot before setting the event matters: a request blocked in WaitOne
            // wakes at once, finds PacketData null and takes its receive-failure path instead of
            // reading an old frame.
            PacketData = null;
            packetReceivedEvent?.Set();
            _m8Client?.Stop();
        }

        /// <summary>
        /// Runs on the serial event thread once per complete frame. Each frame overwrites the slot,
        /// so if two arrive before a waiting request reads it, only the later one is seen. The
        /// frame's command is checked by the request, not here.
        /// </summary>
        private void _m8Client_DataReceived(byte[] frame)
        {
            PacketData = frame;
            packetReceivedEvent.Set();
        }
        /// <summary>
        /// 设备重置
        /// </summary>
        /// <returns></returns>
        public async Task<string> Reset(bool isOnlyReset = false)
        {
            LogHelper.Instance.LogInfo($"[M8][重置设备BootMode]");
            string result = "";
            // With an async lambda, Task.Run returns the inner task, so the await waits for the
            // whole polling loop and not just its first step.
            await Task.Run(async () =>
            {
                // No reply is awaited for the BootMode frame; success is judged only by whether a
                // serial number can be read afterwards.
                byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.BootMode, new byte[] { 0x66, 0x88 });
                bool isSend = this._m8Client.SendData(sendData);
                if (!isSend)
                {
                    LogHelper.Instance.LogInfo($"[M8][0x68]发送失败");
                    return;
                }
                int tries = 0;
                if (isOnlyReset == false)
                {
                    // Calls GetSerial at most 30 times, each waiting 30 ms, and stops at the first
                    // non-empty answer. Because the string test comes first, tries stops counting
                    // once a serial arrives. With isOnlyReset true, or if every poll fails, the
                    // result is an empty string.
                    while (string.IsNullOrEmpty(result) && tries++ < 30)
                    {
                        result = await GetSerial();
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Asks for the serial number and returns it as uppercase hex. It returns an empty string
        /// when the send fails, no matching reply comes within 30 ms, or the reply cannot be
        /// copied.
        /// </summary>
        private async Task<string> GetSerial()
        {
            LogHelper.Instance.LogInfo($"[M8][获取设备序列号]");
            string result = "";
            await Task.Run(() =>
            {
                try
                {
                    byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.GetSerial, new byte[1]);
                    // The slot and event are cleared before sending, so that a reply arriving
                    // right after Write is kept. ReadTestRecord and the later requests do the same.
                    PacketData = null;
                    this.packetReceivedEvent.Reset();
                    bool isSend = this._m8Client.SendData(sendData);
                    if (!isSend)
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x01]发送失败");
                        return;
                    }
                    // The wait result is not checked: a timeout leaves PacketData null, the
                    // failure branch runs, and Reset may poll again.
                    this.packetReceivedEvent.WaitOne(30);
                    if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.GetSerial))
                    {
                        // The payload length comes from bytes 5 and 6 of the reply, decoded by
                        // BytesToUshort. A length larger than what follows offset 7 makes
                        // BlockCopy throw, which the catch logs.
                        ushort len = PacketData.Skip(5).Take(2).ToArray().BytesToUshort();
                        byte[] snData = new byte[len];
                        Buffer.BlockCopy(PacketData, 7, snData, 0, len);
                        // Each byte becomes two uppercase hex digits with no separator, so bytes
                        // 0x12, 0xAB give 12AB.
                        result = string.Join("", snData.Select(x => x.ToString("X2")));
                        LogHelper.Instance.LogInfo($"[M8][0x01]接收成功，序列号：{result}");
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x01]接收失败");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError($"[M8][获取设备序列号异常]", ex);
                }
            });
            return result;
        }
        /// <summary>
        /// Same exchange as GetSerial but with a 3 s wait, and the payload is read as ASCII, one
        /// character per byte. On any failure the model is an empty string.
        /// </summary>
        public async Task<string> GetModel()
        {
            LogHelper.Instance.LogInfo($"[M8][获取设备型号]");
            string result = "";
            await Task.Run(() =>
            {
                try
                {
                    byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.GetModel, new byte[1]);
                    PacketData = null;
                    this.packetReceivedEvent.Reset();
                    bool isSend = this._m8Client.SendData(sendData);
                    if (!isSend)
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x78]发送失败");
                        return;
                    }
                    this.packetReceivedEvent.WaitOne(3000);
                    if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.GetModel))
                    {
                        ushort len = PacketData.Skip(5).Take(2).ToArray().BytesToUshort();
                        byte[] modelData = new byte[len];
                        Buffer.BlockCopy(PacketData, 7, modelData, 0, len);
                        result = Encoding.ASCII.GetString(modelData);
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x78]接收失败");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError($"[M8][获取设备型号异常]", ex);
                }
            });
            return result;
        }
        /// <summary>
        /// Reads all stored test records. A first reply gives the record count, then one frame per
        /// record follows, and each becomes a ProductTypeRq. Records already built are returned
        /// even when a later frame times out; on a send or header failure the list is empty.
        /// </summary>
        public async Task<List<ProductTypeRq>> ReadTestRecord()
        {
            LogHelper.Instance.LogInfo($"[M8]获取测试数据");
            List<ProductTypeRq> Records = new List<ProductTypeRq>();
            await Task.Run(() =>
            {
                try
                {
                    byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.ReadAllData, new byte[] { 0x1f, 0xf1, 0xb9, 0x9b, 0xaa });
                    PacketData = null;
                    this.packetReceivedEvent.Reset();
                    bool isSend = this._m8Client.SendData(sendData);
                    if (!isSend)
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x6D]发送失败");
                        return;
                    }
                    this.packetReceivedEvent.WaitOne(5000);
                    if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.ReadAllData))
                    {
                        // The count is a single byte at offset 7, so at most 255 records are read,
                        // and a count of 0 returns an empty list.
                        int recordCount = PacketData[7];
                        for (int index = 0; index < recordCount; index++)
                        {
                            // A record frame that does not come in time ends the reading, so no
                            // record is built from the last frame received.
                            this.packetReceivedEvent.Reset();
                            if (!this.packetReceivedEvent.WaitOne(5000))
                            {
                                LogHelper.Instance.LogInfo($"[M8][0x6D]接收失败");
                                break;
                            }
                            // Record frames do not go through CheckPacket, and fields are read at
                            // fixed offsets. The count is bytes 11, 12 and 13, with a zero byte
                            // put in front to give BytesToInt four bytes.
                            int count = new byte[] { 0, PacketData[11], PacketData[12], PacketData[13] }.BytesToInt();
                            var productTypeBytes = PacketData.Skip(7).Take(4);
                            // The product type is the decimal values of bytes 7 to 10 joined with
                            // no separator, so bytes 1, 2, 0, 15 give 12015.
                            string productType = string.Join("", productTypeBytes);
                            Records.Add(new ProductTypeRq() { Count = count, ProductType = productType });
                        }
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x6D]接收失败");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError($"[M8][读取测试数据异常]", ex);
                }
            });

            return Records;
        }

        /// <summary>
        /// Reads the device's CRC file. The ReadCRC reply carries the total size and a 64-byte
        /// header, and the body is then fetched through GetCRCFileChunk, with progress reported in
        /// percent. Returns null when sending or the header reply fails, or when any chunk fails.
        /// </summary>
        public async Task<CRCFile> ReadCRCFile(Action<double> progress)
        {
            LogHelper.Instance.LogInfo($"[M8]读取CRC文件");
            CRCFile crc = null;
            await Task.Run(async () =>
            {
                try
                {
                    byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.ReadCRC, new byte[] { 64, });
                    PacketData = null;
                    this.packetReceivedEvent.Reset();
                    var isSend = _m8Client.SendData(sendData);
                    if (!isSend)
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x71]发送失败");
                        return;
                    }
                    this.packetReceivedEvent.WaitOne(5000);
                    if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.ReadCRC))
                    {
                        // Bytes 8 to 11 hold the total size including the header, so 64 is taken
                        // off to get the body size; bytes 12 to 75 are the header. If the size is
                        // 64 or less, the loop does not run and only the header is returned.
                        int bodySize = PacketData.Skip(8).Take(4).ToArray().BytesToInt() - 64;
                        var header = PacketData.Skip(12).Take(64).ToArray();
                        crc = new CRCFile(header);
                        int readSize = 0;
                        while (readSize < bodySize)
                        {
                            // Chunks are capped at 128 bytes, so a body of 336 bytes is read as
                            // 128, 128 and 80, with progress 38.1, 76.2 and 100.
                            int len = bodySize - readSize;
                            if (len >= 128)
                            {
                                len = 128;
                            }
                            var chunk = await GetCRCFileChunk(len);
                            // On a failed chunk the loop stops and returns null, as for a file
                            // that could not be read.
                            if (chunk == null)
                            {
                                crc = null;
                                break;
                            }
                            crc.AddFileData(chunk);
                            // Progress counts the requested length, not the length of the chunk
                            // that came back.
                            readSize += len;
                            progress?.Invoke((readSize / (double)bodySize) * 100);
                        }
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x71]接收失败");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError($"[M8][读取CRC文件异常]", ex);
                }
            });
            return crc;
        }

        /// <summary>
        /// Requests one chunk of len bytes, with the length sent as two bytes high first (128
        /// becomes 0x00, 0x80). Returns every reply byte after offset 7, or null on a send failure,
        /// a 1 s timeout or a reply for another command. It has no catch, so exceptions reach the
        /// caller's catch.
        /// </summary>
        private async Task<byte[]> GetCRCFileChunk(int len)
        {
            return await Task.Run(() =>
             {
                 byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.ReadCRCLen, new byte[] { (byte)((len >> 8) & 0xFF), (byte)(len & 0xFF) });
                 PacketData = null;
                 this.packetReceivedEvent.Reset();
                 bool isSend = this._m8Client.SendData(sendData);
                 if (!isSend)
                 {
                     LogHelper.Instance.LogInfo($"[M8][0x72]发送失败");
                     return null;
                 }
                 this.packetReceivedEvent.WaitOne(1000);
                 if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.ReadCRCLen))
                 {
                     return PacketData.Skip(7).Take(PacketData.Length - 7).ToArray();
                 }
                 else
                 {
                     LogHelper.Instance.LogInfo($"[M8][0x72]接收失败");
                 }
                 return null;
             });
        }

        /// <summary>
        /// Writes a local file to devicePath on the device. A WriteFile header frame announces
        /// size, time and path, and only if its reply status at offset 7 is 0x01 is the content
        /// sent through WriteFile in pieces. Returns true only when every piece is acknowledged.
        /// </summary>
        public async Task<bool> UpdateFile(string devicePath, string localPath, Action<double> progress)
        {
            LogHelper.Instance.LogInfo($"[M8]更新文件{devicePath}");
            return await Task.Run(async () =>
            {
                bool result = false;
                try
                {
                    var packetData = new List<byte>();
                    // The whole file is read into memory; a missing file throws, and the catch
                    // makes the result false.
                    var fileData = File.ReadAllBytes(localPath);
                    int allSize = fileData.Length;
                    var upDateTime = ByteHelper.DateTimeToBytes(DateTime.Now);
                    var filePathData = Encoding.UTF8.GetBytes(devicePath);
                    // The size goes first as four bytes, high first, then the timestamp from
                    // DateTimeToBytes, then the UTF-8 path, which has no length of its own and
                    // runs to the end of the payload.
                    packetData.Add((byte)(allSize >> 24 & 0xFF));
                    packetData.Add((byte)(allSize >> 16 & 0xFF));
                    packetData.Add((byte)(allSize >> 8 & 0xFF));
                    packetData.Add((byte)(allSize & 0xFF));
                    packetData.AddRange(upDateTime);
                    packetData.AddRange(filePathData);
                    byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.WriteFile, packetData.ToArray());
                    PacketData = null;
                    this.packetReceivedEvent.Reset();
                    var isSend = _m8Client.SendData(sendData);
                    if (!isSend)
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x6E]发送失败");
                        return false;
                    }
                    this.packetReceivedEvent.WaitOne(1000);
                    if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.WriteFile))
                    {
                        // Any status other than 0x01 leaves the result false without a log entry.
                        if (PacketData[7] == 0x01)
                        {
                            int sendSize = 0;
                            // 空文件只发送结束命令
                            if (allSize == 0)
                            {
                                result = await WriteFile(fileData, false);
                            }
                            // Pieces are at most 0x2800 (10240) bytes, and all but the last go as
                            // WriteFileLen. A 25000-byte file goes as 10240, 10240 and 4520, with
                            // progress 40.96, 81.92 and 100. A file of exactly 10240 bytes is sent
                            // as a single final piece, since isNoEnd needs more than 0x2800 bytes
                            // left.
                            while (sendSize < allSize)
                            {
                                int len = allSize - sendSize;
                                bool isNoEnd = len > 0x2800;
                                if (isNoEnd)
                                {
                                    len = 0x2800;
                                }
                                sendData = fileData.Skip(sendSize).Take(len).ToArray();
                                result = await WriteFile(sendData, isNoEnd);
                                // The first refused piece stops the loop, and its false becomes
                                // the result.
                                if (!result)
                                {
                                    break;
                                }
                                sendSize += len;
                                progress?.Invoke((sendSize / (double)allSize) * 100);
                            }
                        }
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x6E]接收失败");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError($"[M8][更新文件异常]", ex);
                }
                return result;
            });
        }

        /// <summary>
        /// Sends one piece and waits 1 s for a reply with the same command; it returns true only
        /// when the reply's status byte at offset 7 is 0x01. isSend is reused: it is true after
        /// sending, then reset to false until the reply confirms.
        /// </summary>
        private async Task<bool> WriteFile(byte[] data, bool isNoEnd)
        {
            return await Task.Run(() =>
             {
                 bool isSend = false;
                 byte cmd = isNoEnd ? (byte)M8CMD.WriteFileLen : (byte)M8CMD.WriteFileFinally;
                 byte[] sendData = M8ClientDataHelper.BuildSendData(cmd, data);
                 PacketData = null;
                 packetReceivedEvent.Reset();
                 isSend = _m8Client.SendData(sendData);
                 if (isSend)
                 {
                     isSend = false;
                     packetReceivedEvent.WaitOne(1000);
                     if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, cmd))
                     {
                         if (PacketData[7] == 0x01)
                         {
                             isSend = true;
                         }
                         else
                         {
                             LogHelper.Instance.LogInfo($"[M8][0x{cmd:X2}]回调NG");
                         }
                     }
                     else
                     {
                         LogHelper.Instance.LogInfo($"[M8][0x{cmd:X2}]接收失败");
                     }
                 }
                 else
                 {
                     LogHelper.Instance.LogInfo($"[M8][0x{cmd:X2}]发送失败");
                 }
                 return isSend;
             });
        }

        public async Task<bool> DeleteFile(string filePath)
        {
            LogHelper.Instance.LogInfo($"[M8]删除文件{filePath}");
            return await Task.Run(() =>
             {
                 bool isSend = false;
                 try
                 {
                     // The UTF-8 path is the whole payload, so the frame's length field is the
                     // path's byte count. A send failure, a timeout or an exception returns false.
                     var pathData = Encoding.UTF8.GetBytes(filePath);
                     byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.DeleteFile, pathData);
                     PacketData = null;
                     this.packetReceivedEvent.Reset();
                     isSend = _m8Client.SendData(sendData);
                     if (isSend)
                     {
                         isSend = false;
                         // Deletion gets a 15 s wait. The reply's status byte must be 0x01 for
                         // success.
                         this.packetReceivedEvent.WaitOne(15000);
                         if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.DeleteFile))
                         {
                             var status = PacketData[7];
                             isSend = status == 0x01;
                         }
                         else
                         {
                             LogHelper.Instance.LogInfo($"[M8][0x7C]接收失败");
                         }
                     }
                     else
                     {
                         LogHelper.Instance.LogInfo($"[M8][0x7C]发送失败");
                     }
                 }
                 catch (Exception ex)
                 {
                     LogHelper.Instance.LogError($"[M8][删除文件异常]", ex);
                 }
                 return isSend;
             });
        }

        /// <summary>
        /// Writes a local CRC file to the device the same way UpdateFile writes a file. The
        /// difference is that the WriteCRC header carries only size and time, with no path, and
        /// pieces go through WriteCRCFile.
        /// </summary>
        public async Task<bool> UpdateCRCFile(string crcFile, Action<double> progress)
        {
            LogHelper.Instance.LogInfo($"[M8]更新CRC文件");
            return await Task.Run(async () =>
            {
                bool result = false;
                try
                {
                    var packetData = new List<byte>();
                    var fileData = File.ReadAllBytes(crcFile);
                    int allSize = fileData.Length;
                    var upDateTime = ByteHelper.DateTimeToBytes(DateTime.Now);
                    packetData.Add((byte)(allSize >> 24 & 0xFF));
                    packetData.Add((byte)(allSize >> 16 & 0xFF));
                    packetData.Add((byte)(allSize >> 8 & 0xFF));
                    packetData.Add((byte)(allSize & 0xFF));
                    packetData.AddRange(upDateTime);
                    byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.WriteCRC, packetData.ToArray());
                    PacketData = null;
                    this.packetReceivedEvent.Reset();
                    result = _m8Client.SendData(sendData);
                    if (result)
                    {
                        result = false;
                        this.packetReceivedEvent.WaitOne(1000);
                        if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.WriteCRC))
                        {
                            if (PacketData[7] == 0x01)
                            {
                                int sendSize = 0;
                                // Each piece is at most 0x2800 bytes, and all but the last use
                                // WriteCRCLen.
                                while (sendSize < allSize)
                                {
                                    int len = allSize - sendSize;
                                    bool isNoEnd = len > 0x2800;
                                    if (isNoEnd)
                                    {
                                        len = 0x2800;
                                    }
                                    sendData = fileData.Skip(sendSize).Take(len).ToArray();
                                    result = await WriteCRCFile(sendData, isNoEnd);
                                    if (!result)
                                    {
                                        break;
                                    }
                                    sendSize += len;
                                    progress?.Invoke((sendSize / (double)allSize) * 100);
                                }
                            }
                        }
                        else
                        {
                            LogHelper.Instance.LogInfo($"[M8][0x75]接收失败");
                        }
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x75]发送失败");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError($"[M8][更新CRC文件异常]", ex);
                }
                return result;
            });
        }

        /// <summary>
        /// Works like WriteFile but with the CRC commands: it returns true only for a matching
        /// reply within 1 s whose status byte is 0x01, and a refusal is not logged.
        /// </summary>
        private async Task<bool> WriteCRCFile(byte[] data, bool isNoEnd)
        {
            return await Task.Run(() =>
            {
                bool isSend = false;
                byte cmd = isNoEnd ? (byte)M8CMD.WriteCRCLen : (byte)M8CMD.WriteCRCFinally;
                byte[] sendData = M8ClientDataHelper.BuildSendData(cmd, data);
                PacketData = null;
                packetReceivedEvent.Reset();
                isSend = _m8Client.SendData(sendData);
                if (isSend)
                {
                    isSend = false;
                    packetReceivedEvent.WaitOne(1000);
                    if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, cmd))
                    {
                        if (PacketData[7] == 0x01)
                        {
                            isSend = true;
                        }
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][{cmd:X2}]接收失败");
                    }
                }
                else
                {
                    LogHelper.Instance.LogInfo($"[M8][{cmd:X2}]发送失败");
                }
                return isSend;
            });
        }
        /// <summary>
        /// 删除测试记录
        /// </summary>
        /// <returns></returns>
        public async Task<bool> DeleteTestRecord()
        {
            LogHelper.Instance.LogInfo($"[M8]删除测试记录");
            return await Task.Run(() =>
            {
                bool isSend = false;
                try
                {

                    // The fixed five-byte payload is sent as it stands. Success needs a
                    // DeleteAllTestData reply within 10 s whose status byte is 0x01; any other
                    // status returns false without a log entry.
                    byte[] sendData = M8ClientDataHelper.BuildSendData((byte)M8CMD.DeleteAllTestData, new byte[] { 0x73, 0x37, 0xD6, 0x6D, 0x55 });
                    PacketData = null;
                    this.packetReceivedEvent.Reset();
                    isSend = _m8Client.SendData(sendData);
                    if (isSend)
                    {
                        isSend = false;
                        this.packetReceivedEvent.WaitOne(10 * 1000);
                        if (PacketData != null && M8ClientDataHelper.CheckPacket(PacketData, (byte)M8CMD.DeleteAllTestData))
                        {
                            var status = PacketData[7];
                            if (status == 0x01)
                            {
                                LogHelper.Instance.LogInfo($"[M8]删除测试记录完成");
                                isSend = true;
                            }
                        }
                        else
                        {
                            LogHelper.Instance.LogInfo($"[M8][0x7C]接收失败");
                        }
                    }
                    else
                    {
                        LogHelper.Instance.LogInfo($"[M8][0x7C]发送失败");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError($"[M8][删除文件异常]", ex);
                }
                return isSend;
            });

        }
    }
}
