/*
 * Converts big-endian byte arrays to numbers and packs a DateTime into a 32-bit FAT timestamp,
 * high byte first.
 */
using System;

namespace RALNOVIA.UpdateAssistant.Helpers
{
    /// <summary>
    /// 字节转换，多字节数值均为大端
    /// </summary>
    internal static class ByteHelper
    {
        public static ushort BytesToUshort(this byte[] data)
        {
            return (ushort)((data[0] << 8) | data[1]);
        }

        public static int BytesToInt(this byte[] data)
        {
            return (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
        }

        /// <summary>
        /// FAT文件时间：年(自1980)7位，月4位，日5位，时5位，分6位，秒/2 5位
        /// </summary>
        public static byte[] DateTimeToBytes(DateTime time)
        {
            // Seconds are stored halved, so 31 becomes 15 and reads back as 30. The year offset
            // must stay within 0 to 127 to fit its 7 bits.
            uint fat = (uint)((time.Year - 1980) << 25 | time.Month << 21 | time.Day << 16
                | time.Hour << 11 | time.Minute << 5 | time.Second / 2);
            return [(byte)(fat >> 24), (byte)(fat >> 16), (byte)(fat >> 8), (byte)fat];
        }
    }
}
