/*
 * Drives a USB-attached M9 controller through request and reply packets. Each public method runs
 * its exchange on a thread-pool task: it builds a command packet, sends it through the shared
 * M9ClientService, reads a 512-byte reply and checks it with M9ClientDataHelper.CheckPacket before
 * parsing the body. Start must run first, because it creates the client that every method uses.
 * Replies hold a four-byte message length at bytes 5 to 8 and the body from byte 9. Large
 * transfers go out as one header packet followed by header-less 512-byte packets. Send, read and
 * check failures are logged and come back as null, false or a partial result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;

namespace RALNOVIA.UpdateAssistant.Services.M9
{

    /// <summary>
    /// 主控操作类: 由如下几个接口
    /// 1.获取SerialID(复位)
    /// </summary>
    internal class M9ApiService
    {
        /// <summary>
        /// Set only by Start. Before Start it is null, so each method fails inside its try block
        /// and returns its failure value.
        /// </summary>
        private M9ClientService _m9Client;
        public M9ApiService() { }

        /// <summary>
        /// Each call creates and starts a new client, replacing the one held in _m9Client.
        /// </summary>
        public void Start()
        {
            _m9Client = new M9ClientService();
            _m9Client.Start();
        }

        /// <summary>
        /// 复位
        /// </summary>
        /// <returns></returns>
        public async Task<string> Reset()
        {
            LogHelper.Instance.LogInfo("[M9]复位设备");
            return await Task.Run(() =>
            {
                string SerialID = null;
                try
                {
                    // The reset request carries two fixed argument bytes, and its reply is checked
                    // as command 0x01.
                    var sendData = M9ClientDataHelper.BuildSendData((byte)M9CMD.Reset, 0x66, 0x88);
                    var status = _m9Client.SendData(sendData);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x68][发送指令失败]");
                        return null;
                    }
                    byte[] recvBuf = new byte[512];
                    status = _m9Client.ReadData(ref recvBuf);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x68][读取指令失败]");
                        return null;
                    }
                    status = M9ClientDataHelper.CheckPacket(recvBuf, 0x01);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x01][校验指令失败]");
                        return null;
                    }

                    // The body length comes from bytes 5 to 8, and that many bytes from offset 9
                    // form the serial ID.
                    var bodyLength = ByteHelper.BytesToInt(recvBuf.Skip(5).Take(4).ToArray());
                    var bodyBuf = new byte[bodyLength];
                    Buffer.BlockCopy(recvBuf, 9, bodyBuf, 0, bodyLength);
                    // Each byte becomes two uppercase hex digits, so a body of {0x0A, 0xFF} gives
                    // "0AFF".
                    SerialID = string.Join("", bodyBuf.Select(x => x.ToString("X2")));
                }
                catch (Exception ex)
                {
                    // An exception leaves SerialID null, the same result as the failure returns
                    // above.
                    LogHelper.Instance.LogError("[复位获取SerialID异常]", ex);
                }
                return SerialID;
            });
        }

        /// <summary>
        /// 读取测试记录
        /// </summary>
        /// <returns></returns>
        public async Task<List<ProductTypeRq>> ReadTestRecord()
        {
            LogHelper.Instance.LogInfo("[M9]读取测试记录");
            return await Task.Run(() =>
            {
                // Send, read or check failures return null, but an exception returns the list as
                // far as it was filled, which may be empty.
                var list = new List<ProductTypeRq>();
                try
                {
                    // The request carries five fixed argument bytes after the command.
                    var sendData = M9ClientDataHelper.BuildSendData((byte)M9CMD.GetTestRecord, 0x1f, 0xf1, 0xb9, 0x9b, 0xaa);
                    var status = _m9Client.SendData(sendData);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x6D][发送指令失败]");
                        return null;
                    }
                    byte[] recvBuf = new byte[512];
                    status = _m9Client.ReadData(ref recvBuf);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x6D][读取指令失败]");
                        return null;
                    }
                    status = M9ClientDataHelper.CheckPacket(recvBuf, (byte)M9CMD.GetTestRecord);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x6D][校验指令失败]");
                        return null;
                    }

                    // The record count is the two bytes at offsets 9 and 10, padded with leading
                    // zeros to the four bytes BytesToInt reads.
                    var count = ByteHelper.BytesToInt(new byte[] { 0x00, 0x00, recvBuf[9], recvBuf[10] });
                    // Records start at byte 11 and take seven bytes each: four product-type bytes,
                    // then a three-byte count.
                    var p = 11;
                    for (var i = 0; i < count; i++)
                    {
                        var productByts = new byte[4];
                        Array.Copy(recvBuf, p, productByts, 0, 4);
                        p += 4;
                        var productCount = ByteHelper.BytesToInt(new byte[] { 0x00, recvBuf[p], recvBuf[p + 1], recvBuf[p + 2] });
                        p += 3;

                        // ProductType joins the decimal value of each byte with no separator, so
                        // bytes 1, 2, 10 and 3 give "12103".
                        list.Add(new ProductTypeRq()
                        {
                            Count = productCount,
                            ProductType = string.Join("", productByts)
                        });

                        // Stops once another seven-byte record would run past the 512-byte buffer.
                        // With p at 505 the check gives 512 and the loop goes on; at 508 it gives
                        // 515 and the loop ends, even if count is larger.
                        if (p + 4 + 3 > 512)
                        {
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError("[读取测试记录异常]", ex);
                }
                return list;
            });
        }

        /// <summary>
        /// 获取CRC文件
        /// </summary>
        /// <returns></returns>
        public async Task<CRCFile> ReadCRCFile()
        {
            LogHelper.Instance.LogInfo("[M9]读取CRC文件");
            return await Task.Run(() =>
            {
                CRCFile file = null;
                try
                {
                    // Two exchanges are used. GetCRCFileHeader fetches a 64-byte header plus the
                    // total file length, then GetCRCFileContent fetches the rest.
                    var sendData = M9ClientDataHelper.BuildSendData((byte)M9CMD.GetCRCFileHeader, 0x40);
                    var status = _m9Client.SendData(sendData);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x71][发送指令失败]");
                        return null;
                    }
                    byte[] recvBuf = new byte[512];
                    status = _m9Client.ReadData(ref recvBuf);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x71][读取指令失败]");
                        return null;
                    }
                    status = M9ClientDataHelper.CheckPacket(recvBuf, (byte)M9CMD.GetCRCFileHeader);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x71][校验指令失败]");
                        return null;
                    }
                    // The header reply must declare exactly 69 message bytes; any other value
                    // aborts with null.
                    var msgLength = ByteHelper.BytesToInt(new byte[] { recvBuf[5], recvBuf[6], recvBuf[7], recvBuf[8] });
                    if (msgLength != 69)
                    {
                        LogHelper.Instance.LogInfo($"[M9][CRC数据长度异常]{msgLength}");
                        return null;
                    }
                    // The 64 header bytes start at offset 14, after one byte at offset 9 and the
                    // four-byte total length at 10 to 13.
                    file = new CRCFile(recvBuf.Skip(14).Take(64).ToArray());
                    var fileTotalLength = ByteHelper.BytesToInt(new byte[] { recvBuf[10], recvBuf[11], recvBuf[12], recvBuf[13] });
                    // The total includes the 64-byte header, so the content length is the
                    // remainder: a total of 1000 asks for 936 bytes. Zero or less aborts.
                    var fileLength = fileTotalLength - 64;
                    if (fileLength <= 0)
                    {
                        LogHelper.Instance.LogInfo($"[M9][CRC文件长度异常]{fileTotalLength}");
                        return null;
                    }
                    // The content length is sent big-endian as four argument bytes.
                    sendData = M9ClientDataHelper.BuildSendData((byte)M9CMD.GetCRCFileContent, (byte)(fileLength >> 24 & 0xFF), (byte)(fileLength >> 16 & 0xFF), (byte)(fileLength >> 8 & 0xFF), (byte)(fileLength & 0xFF));
                    status = _m9Client.SendData(sendData);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x72][发送指令失败]");
                        return null;
                    }
                    recvBuf = new byte[512];
                    status = _m9Client.ReadData(ref recvBuf);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x72][读取指令失败]");
                        return null;
                    }
                    status = M9ClientDataHelper.CheckPacket(recvBuf, (byte)M9CMD.GetCRCFileContent);
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x72][校验指令失败]");
                        return null;
                    }
                    // The first content reply holds msgLength data bytes from offset 9. Any
                    // remainder arrives as raw 512-byte reads with no packet header.
                    msgLength = ByteHelper.BytesToInt(new byte[] { recvBuf[5], recvBuf[6], recvBuf[7], recvBuf[8] });
                    var packetData = new List<byte>();
                    packetData.AddRange(recvBuf.Skip(9).Take(msgLength));
                    fileLength -= msgLength;
                    // Each further read takes only the remaining bytes when fewer than 512 are
                    // left, otherwise the whole buffer. For example, 936 bytes minus a first reply
                    // of 503 leaves 433, which one read finishes.
                    while (fileLength > 0)
                    {
                        status = _m9Client.ReadData(ref recvBuf);
                        if (!status)
                        {
                            break;
                        }
                        if (fileLength < 512)
                        {
                            packetData.AddRange(recvBuf.Take(fileLength));
                            fileLength = 0;
                        }
                        else
                        {
                            packetData.AddRange(recvBuf);
                            fileLength -= 512;
                        }
                    }
                    // A failed read inside the loop leaves status false, and the data gathered so
                    // far is dropped.
                    if (!status)
                    {
                        LogHelper.Instance.LogInfo($"[M9][CRC文件循环读取失败]");
                        return null;
                    }
                    // The content is appended only after every read succeeded.
                    file.AddFileData(packetData);
                }
                catch (Exception ex)
                {
                    // An exception thrown after the header was parsed returns that CRCFile without
                    // content data.
                    LogHelper.Instance.LogError("[读取CRC文件异常]", ex);
                }
                return file;
            });
        }

        /// <summary>
        /// 更新文件
        /// </summary>
        /// <returns></returns>
        public async Task<bool> UpdateFile(string devicePath, string localPath, Action<double> progress)
        {
            LogHelper.Instance.LogInfo($"[M9]更新文件{devicePath}");
            return await Task.Run(() =>
            {
                var ret = false;
                // The local file is read outside the try, so a missing or unreadable file faults
                // the returned task instead of giving false.
                var bytes = File.ReadAllBytes(localPath);
                try
                {
                    var fileLen = bytes.Length;
                    // The current time is sent as the file's timestamp.
                    var fileTime = ByteHelper.DateTimeToBytes(DateTime.Now);
                    // Device paths get a "0:" prefix and forward slashes, so "fw\app.bin" becomes
                    // "0:fw/app.bin".
                    devicePath = "0:" + devicePath.Replace("\\", "/");
                    var nameBytes = Encoding.UTF8.GetBytes(devicePath);
                    // The path length goes out as a single byte, so it must stay below 256 bytes.
                    var nameLen = nameBytes.Length;

                    // After PACKET_HEAD the first packet holds the command, the four-byte message
                    // length, the four-byte file length, the one-byte path length, the timestamp,
                    // the path bytes and then the start of the file data.
                    var sendBuf = new byte[512];
                    Buffer.BlockCopy(M9ClientDataHelper.PACKET_HEAD, 0, sendBuf, 0, M9ClientDataHelper.PACKET_HEAD.Length);
                    var index = M9ClientDataHelper.PACKET_HEAD.Length;

                    // With an 8-byte path and a 1000-byte file, msgLength is 9 + 8 + 1000 = 1017.
                    var msgLength = 9 + nameLen + fileLen;
                    sendBuf[index++] = (byte)M9CMD.UpdateFile;//cmd
                    sendBuf[index++] = (byte)(msgLength >> 24 & 0xFF);//msgLength
                    sendBuf[index++] = (byte)(msgLength >> 16 & 0xFF);
                    sendBuf[index++] = (byte)(msgLength >> 8 & 0xFF);
                    sendBuf[index++] = (byte)(msgLength & 0xFF);
                    sendBuf[index++] = (byte)(fileLen >> 24 & 0xFF);//文件长度
                    sendBuf[index++] = (byte)(fileLen >> 16 & 0xFF);
                    sendBuf[index++] = (byte)(fileLen >> 8 & 0xFF);
                    sendBuf[index++] = (byte)(fileLen & 0xFF);
                    sendBuf[index++] = (byte)nameLen;//路径长度

                    Buffer.BlockCopy(fileTime, 0, sendBuf, index, fileTime.Length);
                    index += fileTime.Length;
                    Buffer.BlockCopy(nameBytes, 0, sendBuf, index, nameBytes.Length);
                    index += nameBytes.Length;

                    var sentLength = 0;
                    // The first packet carries only 512 minus index bytes of file data. For example,
                    // with index at 60 it carries 452 bytes.
                    var chunkLen = (fileLen + index) <= 512 ? fileLen : (512 - index);
                    Buffer.BlockCopy(bytes, 0, sendBuf, index, chunkLen);
                    // Every send is the full 512-byte buffer, so a short first packet goes out
                    // padded with zeros.
                    ret = _m9Client.SendData(sendBuf);
                    if (!ret)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x6E][发送指令失败]" + devicePath);
                        return false;
                    }

                    sentLength += chunkLen;
                    // Continuation packets carry only file data, with no header.
                    var packetsSinceProgress = 0;
                    chunkLen = 0;
                    while (sentLength < fileLen)
                    {
                        chunkLen = 512;
                        if (sentLength + 512 > fileLen)
                        {
                            //最后一包
                            chunkLen = fileLen - sentLength;
                            // The last packet uses a fresh zeroed buffer, so bytes left from the
                            // previous chunk are not sent after the data.
                            sendBuf = new byte[512];
                        }
                        Buffer.BlockCopy(bytes, sentLength, sendBuf, 0, chunkLen);
                        ret = _m9Client.SendData(sendBuf);
                        if (!ret)
                        {
                            LogHelper.Instance.LogInfo("[M9][0x6E][发送指令失败]" + devicePath);
                            return false;
                        }
                        sentLength += chunkLen;

                        // Progress is a percentage from 0 to 100, reported after every second
                        // continuation packet. A file that fits in the first packet reports no
                        // progress.
                        if (++packetsSinceProgress == 2)
                        {
                            packetsSinceProgress = 0;
                            //进度条
                            progress?.Invoke((double)sentLength / fileLen * 100);
                        }
                    }

                    // One reply follows the whole transfer. A reply with command 0x6f carries an
                    // error code at byte 10.
                    var recvBuf = new byte[512];
                    ret = _m9Client.ReadData(ref recvBuf);
                    if (!ret)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x6E][读取指令失败]" + devicePath);
                        return false;
                    }
                    ret = M9ClientDataHelper.CheckPacket(recvBuf, (byte)M9CMD.UpdateFile);
                    if (!ret)
                    {
                        ret = M9ClientDataHelper.CheckPacket(recvBuf, 0x6f); //校验错误
                        if (ret)
                        {
                            // Codes 0, 1 and 2 get their own log line; any other code reaches only
                            // the generic message below.
                            switch (recvBuf[10])
                            {
                                case 0:
                                    LogHelper.Instance.LogInfo("[M9][文件路径长度超出100个字符]" + devicePath);
                                    break;
                                case 1:
                                    LogHelper.Instance.LogInfo("[M9][文件路径有误]" + devicePath);
                                    break;
                                case 2:
                                    LogHelper.Instance.LogInfo("[M9][创建文件失败]" + devicePath);
                                    break;
                            }
                        }
                        LogHelper.Instance.LogInfo("[M9][文件写入失败]" + devicePath);
                        return false;
                    }

                    // Reply bytes 9 and 10 must equal the low 16 bits of the byte sum, high byte
                    // first. On a little-endian machine BitConverter puts the low byte at index 0,
                    // so a sum of 0x1234 needs 0x12 and then 0x34.
                    var checksum = bytes.Sum(x => x);
                    var checksumBytes = BitConverter.GetBytes(checksum);
                    if (recvBuf[9] != checksumBytes[1] || recvBuf[10] != checksumBytes[0])
                    {
                        LogHelper.Instance.LogInfo("[M9]文件CRC校验失败" + devicePath);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError("[M9][更新文件异常]" + devicePath, ex);
                    ret = false;
                }
                return ret;
            });
        }

        /// <summary>
        /// filePath is sent unchanged: there is no "0:" prefix or slash conversion as in
        /// UpdateFile.
        /// </summary>
        public async Task<bool> DeleteFile(string filePath)
        {
            LogHelper.Instance.LogInfo("[M9]删除文件" + filePath);
            return await Task.Run(() =>
            {
                bool status = false;
                try
                {
                    //fileName是主控下的全路径文件名
                    var bytes = Encoding.UTF8.GetBytes(filePath);
                    // The UTF-8 path bytes make up the whole argument list of the request.
                    var txBuf = M9ClientDataHelper.BuildSendData((byte)M9CMD.DeleteFile, bytes);
                    var success = _m9Client.SendData(txBuf);
                    if (!success)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x7C][发送指令失败]" + filePath);
                        return false;
                    }
                    var recvBuf = new byte[512];
                    success = _m9Client.ReadData(ref recvBuf);
                    if (!success)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x7C][读取指令失败]" + filePath);
                        return false;
                    }
                    // Success needs only a reply that checks as DeleteFile; no body field is read.
                    success = M9ClientDataHelper.CheckPacket(recvBuf, (byte)M9CMD.DeleteFile);
                    if (!success)
                    {
                        LogHelper.Instance.LogInfo("[M9][0x7C][校验指令失败]" + filePath);
                        return false;
                    }
                    status = true;
                }
                catch (Exception ex)
                {
                    // An exception is logged and leaves status false.
                    LogHelper.Instance.LogError("[删除文件异常]", ex);
                }
                return status;
            });
        }

        /// <summary>
        /// The header is command 0x75, message length (8 plus the file length), file length, then
        /// four zero bytes. Whether or not the file fits in the first packet, the device's 0x75
        /// reply is read and checked.
        /// </summary>
        public async Task<bool> UpdateCRCFile(string crcFile)
        {
            LogHelper.Instance.LogInfo("[M9]更新CRC文件");
            return await Task.Run(() =>
            {
                try
                {
                    // Unlike UpdateFile, the file is read inside the try, so read errors return
                    // false.
                    var bytes = File.ReadAllBytes(crcFile);
                    var fileLen = bytes.Length;
                    var sendBuf = new byte[512];
                    Buffer.BlockCopy(M9ClientDataHelper.PACKET_HEAD, 0, sendBuf, 0, M9ClientDataHelper.PACKET_HEAD.Length);
                    var index = M9ClientDataHelper.PACKET_HEAD.Length;
                    var msgLength = 8 + fileLen;
                    sendBuf[index++] = (byte)M9CMD.UpdateCRCFile;
                    sendBuf[index++] = (byte)(msgLength >> 24 & 0xFF);
                    sendBuf[index++] = (byte)(msgLength >> 16 & 0xFF);
                    sendBuf[index++] = (byte)(msgLength >> 8 & 0xFF);
                    sendBuf[index++] = (byte)(msgLength & 0xFF);
                    sendBuf[index++] = (byte)(fileLen >> 24 & 0xFF);
                    sendBuf[index++] = (byte)(fileLen >> 16 & 0xFF);
                    sendBuf[index++] = (byte)(fileLen >> 8 & 0xFF);
                    sendBuf[index++] = (byte)(fileLen & 0xFF);
                    sendBuf[index++] = 0;
                    sendBuf[index++] = 0;
                    sendBuf[index++] = 0;
                    sendBuf[index++] = 0;

                    var status = false;
                    var length = 0;
                    // When the header and the whole file fit in 512 bytes, one zero-padded packet
                    // is sent.
                    if (fileLen + index <= 512)
                    {
                        Buffer.BlockCopy(bytes, 0, sendBuf, index, fileLen);
                        status = _m9Client.SendData(sendBuf);
                        if (!status)
                        {
                            LogHelper.Instance.LogInfo("[M9][0x75][发送指令失败]");
                            return false;
                        }
                        var recvBuf = new byte[512];
                        if (!_m9Client.ReadData(ref recvBuf) || !M9ClientDataHelper.CheckPacket(recvBuf, (byte)M9CMD.UpdateCRCFile))
                        {
                            LogHelper.Instance.LogInfo("[M9]更新CRC文件错误, 读取或校验应答失败");
                            return false;
                        }
                        LogHelper.Instance.LogInfo("[M9]更新CRC文件完成");
                        return true;
                    }
                    else
                    {
                        // Otherwise the first packet is filled to 512 bytes and the rest follows
                        // in header-less 512-byte packets, the last of them zero-padded.
                        Buffer.BlockCopy(bytes, 0, sendBuf, index, 512 - index);
                        status = _m9Client.SendData(sendBuf);
                        if (!status)
                        {
                            LogHelper.Instance.LogInfo("[M9][0x75][发送指令失败]");
                            return false;
                        }
                        length = 512 - index;
                        while (length < fileLen)
                        {
                            var packetLen = 512;
                            if (length + 512 > fileLen)
                            {
                                packetLen = fileLen - length;
                                sendBuf = new byte[512];
                            }
                            Buffer.BlockCopy(bytes, length, sendBuf, 0, packetLen);
                            status = _m9Client.SendData(sendBuf);
                            if (!status)
                            {
                                LogHelper.Instance.LogInfo("[M9][0x75][循环发送指令失败]");
                                return false;
                            }
                            length += packetLen;
                        }
                        var recvBuf = new byte[512];
                        status = _m9Client.ReadData(ref recvBuf);
                        if (!status)
                        {
                            LogHelper.Instance.LogInfo("[M9][0x75][读取指令失败]");
                            return false;
                        }
                        status = M9ClientDataHelper.CheckPacket(recvBuf, (byte)M9CMD.UpdateCRCFile);
                        if (!status)
                        {
                            // A 0x76 reply adds a log line for a file creation or write failure
                            // before the generic message.
                            if (M9ClientDataHelper.CheckPacket(recvBuf, 0x76))
                            {
                                LogHelper.Instance.LogInfo("[M9]更新CRC文件错误, 创建文件或文件写入失败");
                            }
                            LogHelper.Instance.LogInfo("[M9]更新CRC文件错误, 数据格式写入失败");
                            return false;
                        }
                        LogHelper.Instance.LogInfo("[M9]更新CRC文件完成");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Instance.LogError("[M9][更新CRC文件异常]", ex);
                    return false;
                }
            });
        }
    }
}
