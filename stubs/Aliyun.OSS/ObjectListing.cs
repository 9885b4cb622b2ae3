// Stand-in for the Aliyun OSS SDK's ObjectListing and OssObjectSummary (not the real library).

using System;
using System.Collections.Generic;

namespace Aliyun.OSS
{
    public class ObjectListing
    {
        private readonly List<OssObjectSummary> _summaries = new List<OssObjectSummary>();

        // True when more keys follow this page; the next page starts after NextMarker.
        public bool IsTruncated { get; internal set; }
        public string NextMarker { get; internal set; }

        public IEnumerable<OssObjectSummary> ObjectSummaries => _summaries;

        internal void AddSummary(OssObjectSummary summary)
        {
            _summaries.Add(summary);
        }
    }

    public class OssObjectSummary
    {
        public string Key { get; internal set; }

        // MD5 of the object in upper-case hex, as for a plain upload.
        public string ETag { get; internal set; }
        public DateTime LastModified { get; internal set; }
    }
}
