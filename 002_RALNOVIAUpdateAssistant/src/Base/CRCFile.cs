/*
 * Parses CRC-file data received as raw bytes. The constructor turns a 64-byte header into the text
 * CRCInfo, and AddFileData splits payloads of 128-byte entries into a name-to-checksum map in
 * FileData. Repeated AddFileData calls add to the same dictionary, and both members log exceptions
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RALNOVIA.UpdateAssistant.Helpers;

namespace RALNOVIA.UpdateAssistant.Base
{
    internal class CRCFile
    {
        public CRCFile(byte[] info)
        {
            try
            {
                // Null or any other length leaves CRCInfo null. The text is the first 8 bytes as
                // UTF-8, then the ushort from bytes 8–9, then bytes 10 and 11 joined by hyphens, a
                // space, and bytes 12–14 joined by colons; bytes 15–63 are not read.
                if (info != null && info.Length == 64)
                {
                    this.CRCInfo = System.Text.Encoding.UTF8.GetString(info.Take(8).ToArray())
                        + string.Format($"{ByteHelper.BytesToUshort(info.Skip(8).Take(2).ToArray())}-{info[10]}-{info[11]} {info[12]}:{info[13]}:{info[14]}");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("CRCFile初始化", ex);
            }
        }

        /// <summary>
        /// 添加CRC文件数据
        /// </summary>
        /// <param name="data">一个Byte[] 存储一个文件信息，包括文件名和ChecksumData</param>
        /// <returns></returns>
        public bool AddFileData(IEnumerable<byte> data)
        {
            try
            {
                // An empty sequence passes this check and returns true without creating FileData.
                // A length such as 130 returns false with nothing parsed, and 256 bytes give two
                // entries.
                if (data != null && data.Count() % 128 == 0)
                {
                    var remaining = data.ToList();
                    while (remaining.Count != 0)
                    {
                        byte[] entry = new byte[128];
                        Array.Copy(remaining.ToArray(), 0, entry, 0, 128);

                        var nameLength = entry[0];
                        // GB2312 is not built into .NET: it needs the code-pages provider.
                        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                        // The name is decoded from bytes 1–123 and then cut to entry[0] characters
                        // of the decoded text, not bytes. A length beyond the decoded text makes
                        // Substring throw, so the call logs and returns false, keeping entries
                        // already added.
                        var name = System.Text.Encoding.GetEncoding("GB2312").GetString(entry, 1, 123).Substring(0, nameLength);
                        foreach (var c in Path.GetInvalidPathChars())
                        {
                            name = name.Replace(c.ToString(), String.Empty);
                        }
                        byte[] checksumData = { entry[124], entry[125], entry[126], entry[127] };

                        if (this.FileData == null)
                        {
                            this.FileData = new Dictionary<string, uint>();
                        }

                        if (!this.FileData.ContainsKey(name))
                        {
                            // Bytes 124–127 are read in the platform byte order. When a name
                            // repeats, the first entry's checksum is kept and later ones are
                            // skipped.
                            this.FileData.Add(name, BitConverter.ToUInt32(checksumData, 0));
                        }
                        remaining.RemoveRange(0, 128);
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("CRCFile添加文件内容", ex);
                return false;
            }
        }

        public string CRCInfo { get; set; }
        /// <summary>
        /// 文件名:ChecksumData
        /// </summary>
        public Dictionary<string, uint> FileData { get; set; }
    }
}
