// Stand-in for the Aliyun OSS SDK's client settings (not the real library): only the
// settings that OssService sets. The folder-backed OssClient accepts them but needs none of them.

namespace Aliyun.OSS.Common
{
    public enum SignatureVersion
    {
        V4
    }

    public class ClientConfiguration
    {
        public SignatureVersion SignatureVersion { get; set; }
    }
}
