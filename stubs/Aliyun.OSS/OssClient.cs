// Stand-in for the Aliyun OSS SDK's OssClient (not the real library). It keeps objects in a
// folder instead of the cloud: <root>/<endpoint>/<bucket>/<key>, where root is the
// environment variable OSS_STUB_ROOT, or else the folder "oss" beside the program.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Aliyun.OSS.Common;

namespace Aliyun.OSS
{
    public class OssClient
    {
        // Keys per page.
        private const int MaxKeys = 100;

        private readonly string _endpointFolder;

        /// <summary>
        /// Only endpoint is used here, to pick a folder. The real client signs every request with
        /// the access key pair and applies the configuration, both of which this stub ignores.
        /// </summary>
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret, ClientConfiguration configuration)
        {
            var root = Environment.GetEnvironmentVariable("OSS_STUB_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(AppContext.BaseDirectory, "oss");
            }
            _endpointFolder = Path.Combine(root, endpoint);
        }

        // The folder needs no region; the call is accepted and does nothing.
        public void SetRegion(string region)
        {
        }

        public ObjectListing ListObjects(string bucketName, string prefix)
        {
            return ListObjects(new ListObjectsRequest(bucketName) { Prefix = prefix });
        }

        public ObjectListing ListObjects(ListObjectsRequest request)
        {
            var bucketFolder = BucketFolder(request.BucketName);
            var prefix = request.Prefix ?? "";
            var marker = request.Marker ?? "";

            var keys = Directory.EnumerateFiles(bucketFolder, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(bucketFolder, path).Replace(Path.DirectorySeparatorChar, '/'))
                .Where(key => key.StartsWith(prefix, StringComparison.Ordinal))
                .Where(key => string.CompareOrdinal(key, marker) > 0)
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToList();

            var page = keys.Take(MaxKeys).ToList();
            var listing = new ObjectListing { IsTruncated = keys.Count > page.Count };
            listing.NextMarker = listing.IsTruncated ? page[page.Count - 1] : null;
            foreach (var key in page)
            {
                var file = new FileInfo(ObjectPath(bucketFolder, key));
                listing.AddSummary(new OssObjectSummary
                {
                    Key = key,
                    ETag = Md5Hex(file.FullName),
                    LastModified = file.LastWriteTime
                });
            }
            return listing;
        }

        public OssObject GetObject(string bucketName, string key)
        {
            var bucketFolder = BucketFolder(bucketName);
            var path = ObjectPath(bucketFolder, key);
            if (!File.Exists(path))
            {
                // The real client reports a missing object as an OssException with error code
                // NoSuchKey, not as a FileNotFoundException.
                throw new FileNotFoundException($"NoSuchKey: the object '{key}' is not in bucket '{bucketName}'.", path);
            }
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return new OssObject(stream);
        }

        private string BucketFolder(string bucketName)
        {
            var folder = Path.Combine(_endpointFolder, bucketName);
            if (!Directory.Exists(folder))
            {
                // The real client raises an OssException with code NoSuchBucket in this case.
                throw new DirectoryNotFoundException($"NoSuchBucket: the bucket '{bucketName}' does not exist.");
            }
            return folder;
        }

        private static string ObjectPath(string bucketFolder, string key)
        {
            return Path.Combine(bucketFolder, key.Replace('/', Path.DirectorySeparatorChar));
        }

        private static string Md5Hex(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(MD5.HashData(stream));
        }
    }
}
