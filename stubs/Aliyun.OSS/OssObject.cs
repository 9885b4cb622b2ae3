// Stand-in for the Aliyun OSS SDK's OssObject (not the real library): an object read from
// the stand-in's folder. The caller disposes Content.

using System.IO;

namespace Aliyun.OSS
{
    public class OssObject
    {
        internal OssObject(Stream content)
        {
            Content = content;
            ContentLength = content.Length;
        }

        public Stream Content { get; }
        public long ContentLength { get; }
    }
}
