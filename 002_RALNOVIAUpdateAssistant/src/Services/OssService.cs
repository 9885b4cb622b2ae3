/*
 * Wraps an Aliyun OSS client used to download, list and find objects. Init must run first: it
 * builds the client from the stored key settings and the area chosen in Global.OssAreaIndex, and
 * the other methods use that client. Each method catches its own errors and returns false, a
 * partial list or null instead of throwing.
 */
using Aliyun.OSS;
using Aliyun.OSS.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RALNOVIA.UpdateAssistant.Base;
using RALNOVIA.UpdateAssistant.Helpers;
using RALNOVIA.UpdateAssistant.Properties;

namespace RALNOVIA.UpdateAssistant.Services
{
    public class OssService
    {
        /// <summary>
        /// Null until Init succeeds. A failed Init leaves it null, and later calls then fail inside
        /// their own catch blocks.
        /// </summary>
        private OssClient _ossClient;
        public OssService() { }

        public void Init()
        {
            // 创建OssClient实例。
            var endpoint = Global.OssAreaIndex == 0 ? "oss-cn-shenzhen.aliyuncs.com" : "oss-cn-hongkong.aliyuncs.com";
            var accessKeyId = Settings.Default.OssKeyId;
            var accessKeySecret = Settings.Default.OssKeySecret;
            try
            {
                ClientConfiguration conf = new ClientConfiguration();
                // V4 signatures include the region, so the region set on the client must match the
                // chosen endpoint.
                conf.SignatureVersion = SignatureVersion.V4;
                var region = Global.OssAreaIndex == 0 ? "cn-shenzhen" : "cn-hongkong";
                _ossClient = new OssClient(endpoint, accessKeyId, accessKeySecret, conf);
                _ossClient.SetRegion(region);
            }
            catch (Exception ex)
            {
                LogHelper.Instance.LogError("初始化OSS", ex);
            }
        }

        public async Task<bool> DownloadFileAsync(string objectName, string downloadFilename, string bucketName, Action<double> progress = null)
        {
            try
            {
                //确保文件夹可用
                if (!Directory.Exists(Path.GetDirectoryName(downloadFilename)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(downloadFilename));
                }
                //使用流控制进度
                var ossObject = _ossClient.GetObject(bucketName, objectName);

                using (var contentStream = ossObject.Content)
                {
                    using (FileStream fs = File.Open(downloadFilename, FileMode.Create))
                    {
                        int length = 4096;
                        byte[] buf = new byte[length];

                        do
                        {
                            //计算进度
                            progress?.Invoke((double)fs.Position / ossObject.ContentLength);
                            length = await contentStream.ReadAsync(buf, 0, length);
                            fs.Write(buf, 0, length);
                        } while (length != 0);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures go to Trace rather than LogHelper and return false. A partly written
                // file stays on disk.
                System.Diagnostics.Trace.WriteLine("文件下载失败: " + ex.Message);
                return false;
            }
        }

        public async Task<List<OssObjectSummary>> ListObjectsAsync(string bucketName, string folderPath = "")
        {
            var objects = new List<OssObjectSummary>();
            await Task.Run(() =>
            {
                try
                {
                    string nextMarker = string.Empty;
                    ObjectListing result;
                    // Lists one page at a time, passing each NextMarker back until IsTruncated is
                    // false. An empty folderPath lists the whole bucket.
                    do
                    {
                        var listObjectsRequest = new ListObjectsRequest(bucketName)
                        {
                            Prefix = folderPath, // 指定文件夹路径  
                            Marker = nextMarker
                        };
                        result = _ossClient.ListObjects(listObjectsRequest);
                        foreach (var ossObject in result.ObjectSummaries)
                        {
                            var modifiedTime = ossObject.LastModified.ToString("yyyy-MM-dd HH:mm:ss");
                            objects.Add(ossObject);
                        }
                        nextMarker = result.NextMarker;
                    } while (result.IsTruncated);
                }
                catch (Exception ex)
                {
                    // On error, the objects gathered from earlier pages are still returned.
                    System.Diagnostics.Trace.WriteLine("文件列表失败: " + ex.Message);
                }
            });
            return objects;
        }

        public async Task<OssObjectSummary> FindObjectAsync(string bucketName, string objectName)
        {
            OssObjectSummary result = null;
            await Task.Run(() =>
            {
                try
                {
                    // objectName is used as a prefix, so the first listed key that starts with it
                    // is returned, and that key may be longer than objectName.
                    var listing = _ossClient.ListObjects(bucketName, objectName);
                    if (listing.ObjectSummaries.Count() > 0)
                    {
                        result = listing.ObjectSummaries.First();
                    }
                }
                catch (Exception ex)
                {
                }
            });
            return result;
        }
    }
}
