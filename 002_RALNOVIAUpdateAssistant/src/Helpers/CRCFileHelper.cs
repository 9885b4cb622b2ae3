/*
 * Loads a CRC list file into a CRCFile, and compares a device list with a local list to decide for
 * each file name whether the device copy needs an update or a delete.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RALNOVIA.UpdateAssistant.Base;

namespace RALNOVIA.UpdateAssistant.Helpers
{
    internal static class CRCFileHelper
    {
        /// <summary>
        /// 读取本地CRC文件：64字节头 + 128字节一条的文件信息，失败返回null
        /// </summary>
        public static CRCFile GetCRCByFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            byte[] data = File.ReadAllBytes(path);
            // Fewer than 64 bytes cannot hold the header, so the file is rejected. Exactly 64
            // bytes passes an empty remainder to AddFileData.
            if (data.Length < 64)
            {
                return null;
            }
            CRCFile crcFile = new CRCFile(data.Take(64).ToArray());
            return crcFile.AddFileData(data.Skip(64)) ? crcFile : null;
        }

        /// <summary>
        /// 比较CRC：设备缺少或校验不同的本地文件更新，本地没有的设备文件删除
        /// </summary>
        public static Dictionary<string, CrcFileMode> CompareCRCFile(CRCFile device, CRCFile local)
        {
            var result = new Dictionary<string, CrcFileMode>();
            // A null list counts as empty. With no device list, every local file is marked Update;
            // with no local list, every device file is marked Delete.
            var deviceData = device?.FileData ?? new Dictionary<string, uint>();
            var localData = local?.FileData ?? new Dictionary<string, uint>();
            foreach (var item in localData)
            {
                // A name present on both sides with an equal CRC gets no entry in the result.
                if (!deviceData.TryGetValue(item.Key, out uint crc) || crc != item.Value)
                {
                    result.Add(item.Key, CrcFileMode.Update);
                }
            }
            foreach (var name in deviceData.Keys)
            {
                if (!localData.ContainsKey(name))
                {
                    result.Add(name, CrcFileMode.Delete);
                }
            }
            return result;
        }
    }
}
