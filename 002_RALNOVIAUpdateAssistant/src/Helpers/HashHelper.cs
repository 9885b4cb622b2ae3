/*
 * Hashes a file's contents with MD5, reading it as a stream, and returns upper-case hex with no
 * separators.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RALNOVIA.UpdateAssistant.Helpers
{
    internal static class HashHelper
    {
        /// <summary>
        /// 文件MD5，大写十六进制，与OSS的ETag比较
        /// </summary>
        public static string GetFileMD5(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(MD5.HashData(stream));
        }
    }
}
