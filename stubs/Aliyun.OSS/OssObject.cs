// Stand-in for the Aliyun OSS SDK's OssObject (not the real library): an object read from
// the stand-in's folder. The caller disposes Content.

using System.IO;

namespace Aliyun.OSS
{
    public class OssObject
    {
        internal OssObject(string bucketName, string key, Stream content)
        {
            BucketName = bucketName;
            Key = key;
            Content = content;
            ContentLength = content.Length;
        }

        public string BucketName { get; }
        public string Key { get; }
        public Stream Content { get; }
        public long ContentLength { get; }
    }
}
