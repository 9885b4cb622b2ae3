// Stand-in for the Aliyun OSS SDK's ListObjectsRequest (not the real library).

namespace Aliyun.OSS
{
    public class ListObjectsRequest
    {
        public ListObjectsRequest(string bucketName)
        {
            BucketName = bucketName;
        }

        public string BucketName { get; set; }

        // Only keys that start with Prefix are listed.
        public string Prefix { get; set; }

        // Only keys ordinally greater than Marker are listed.
        public string Marker { get; set; }
    }
}
