/*
 * Builds byte tables in the layout CRCFile parses and checks that a header and two entries are
 * read back. Header is 64 bytes: the magic text, then the bytes CRCInfo formats into its date-time
 * part. Each entry is 128 bytes, with a length byte, the GB2312 name from byte 1 and the CRC in
 * the last four bytes.
 */
using System;
using System.Linq;
using System.Text;
using RALNOVIA.UpdateAssistant.Base;
using Xunit;

namespace RALNOVIA.Tests
{
    public class CRCFileTests
    {
        internal static byte[] Entry(string name, uint crc)
        {
            // GB2312 is only available on .NET Core after the code-pages provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var entry = new byte[128];
            byte[] nameBytes = Encoding.GetEncoding("GB2312").GetBytes(name);
            entry[0] = (byte)name.Length;
            nameBytes.CopyTo(entry, 1);
            BitConverter.GetBytes(crc).CopyTo(entry, 124);
            return entry;
        }

        internal static byte[] Header()
        {
            var header = new byte[64];
            Encoding.UTF8.GetBytes("RALNOVIA").CopyTo(header, 0);
            header[8] = 0x07;
            header[9] = 0xE8;
            header[10] = 5;
            header[11] = 6;
            header[12] = 7;
            header[13] = 8;
            header[14] = 9;
            return header;
        }

        [Fact]
        public void TableWithChineseNamesParsesAndBadLengthIsRefused()
        {
            var crcFile = new CRCFile(Header());
            Assert.Equal("RALNOVIA2024-5-6 7:8:9", crcFile.CRCInfo);

            // Two entries make 256 bytes, one per 128-byte record.
            var data = Entry(@"\图片\开机.bmp", 0x12345678).Concat(Entry(@"\sys.bin", 0xCAFEBABE)).ToArray();
            Assert.True(crcFile.AddFileData(data));
            Assert.Equal(0x12345678u, crcFile.FileData[@"\图片\开机.bmp"]);
            Assert.Equal(0xCAFEBABEu, crcFile.FileData[@"\sys.bin"]);

            var refused = new CRCFile(Header());
            // 200 bytes are not a whole number of 128-byte entries, so the table is refused and
            // FileData stays null.
            Assert.False(refused.AddFileData(data.Take(200)));
            Assert.Null(refused.FileData);
        }
    }
}
