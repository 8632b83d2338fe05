/*
 * Works with a second OSS account through the Aliyun.OSS client, taking its endpoint and keys from
 * the ActiveReports settings in ActiveReportsOssConfig. Each method builds a new OssClient from
 * those settings and then creates a folder marker, uploads a stream, signs a GET URL or downloads
 * an object to a local file. The folder and upload methods catch every exception and answer with
 * false or the exception message. The URL and download methods let exceptions reach the caller.
 * PutObject and GetObject write the bucket name into the public ossConfig field before using it.
 */
using OBS;
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using jsViewdemo.ObsUtility;

namespace jsViewdemo.OssUtility
{
    public class ActiveReportsObjectPerform
    {
        /// <summary>
        /// Public and shared by all calls on this instance, so after a PutObject or GetObject its
        /// BucketName holds the last bucket used.
        /// </summary>
        public ActiveReportsOssConfig ossConfig = new ActiveReportsOssConfig();

        public bool SaveFolder(string bucketName, string folderName)
        {
            try
            {
                Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
                // A zero-byte object whose key ends in "/" serves as the folder; folderName
                // "reports" gives key "reports/".
                string key = folderName + "/";

                // The empty MemoryStream supplies the zero-byte body and is disposed once the
                // upload returns.
                using (var stream = new MemoryStream())
                {
                    Aliyun.OSS.PutObjectResult result = client.PutObject(bucketName, key, stream);
                    return true;
                }
            }
            catch (Exception ex)
            {

                return false;
            }
        }

        /// <summary>
        /// On success the result's ToString() comes back and on failure the exception message; both
        /// are plain strings, so the caller cannot tell them apart by type.
        /// </summary>
        public string PutObject(string bucketName, string fullName, Stream fs, string contentType)
        {
            try
            {
                ossConfig.BucketName = bucketName;
                Aliyun.OSS.ObjectMetadata objectMetaData = new Aliyun.OSS.ObjectMetadata();
                objectMetaData.ContentType = contentType;
                // Both stream overloads here send this same fixed Content-Disposition; only
                // contentType comes from the caller.
                objectMetaData.ContentDisposition = "Test File";
                Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
                Aliyun.OSS.PutObjectResult result = client.PutObject(ossConfig.BucketName, fullName, fs, objectMetaData);
                return result.ToString();
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public string PutObject(string bucketName, string fullName, Stream fs, string contentType, out string status)
        {
            try
            {
                status = "";
                ossConfig.BucketName = bucketName;
                Aliyun.OSS.ObjectMetadata objectMetaData = new Aliyun.OSS.ObjectMetadata();
                objectMetaData.ContentType = contentType;
                objectMetaData.ContentDisposition = "Test File";
                Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
                Aliyun.OSS.PutObjectResult result = client.PutObject(ossConfig.BucketName, fullName, fs, objectMetaData);
                status = "S";
                return result.ToString();
            }
            catch (Exception e)
            {
                status = "E";
                return e.Message;
            }
        }

        public string GetObjectUrl(string bucketName, string key)
        {
            Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
            var generatePresignedUriRequest = new Aliyun.OSS.GeneratePresignedUriRequest(bucketName, key, Aliyun.OSS.SignHttpMethod.Get);
            generatePresignedUriRequest.Expiration = DateTime.Now.AddHours(1);
            var uri = client.GeneratePresignedUri(generatePresignedUriRequest);
            return uri.OriginalString;
        }
        public string GetObjectUrl(string bucketName, string key, int expirationYear)
        {
            Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
            var generatePresignedUriRequest = new Aliyun.OSS.GeneratePresignedUriRequest(bucketName, key, Aliyun.OSS.SignHttpMethod.Get);
            // Expiry is counted in whole years from the local time of the call; expirationYear 2
            // gives a URL valid for two years, and 0 gives one that expires at once.
            generatePresignedUriRequest.Expiration = DateTime.Now.AddYears(expirationYear);
            var uri = client.GeneratePresignedUri(generatePresignedUriRequest);
            return uri.OriginalString;
        }

        /// <summary>
        /// There is no try/catch, so any error from the client or from opening the file reaches the
        /// caller.
        /// </summary>
        public void GetObject(string bucketName, string key, string fileToDownload)
        {
            Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
            ossConfig.BucketName = bucketName;
            Aliyun.OSS.OssObject ossObject = client.GetObject(ossConfig.BucketName, key);
            using (Stream stream = ossObject.Content)
            {
                byte[] buf = new byte[1024];
                // FileMode.Create truncates an existing file of the same name; if a read
                // fails, the partial file stays behind, closed.
                using (var fst = System.IO.File.Open(fileToDownload, FileMode.Create))
                {
                    int length = 0;
                    // Read can return fewer than 1024 bytes, so only length bytes are written; a
                    // 2500-byte object is copied as 1024, 1024 and 452.
                    while ((length = stream.Read(buf, 0, 1024)) != 0)
                    {
                        fst.Write(buf, 0, length);
                    }
                }
            }
        }
    }

    [Serializable]
    public class ActiveReportsOssConfig
    {
        /// <summary>
        /// These keys differ from OssConfig's, so this class can point at a different account and
        /// endpoint.
        /// </summary>
        public string AccessId { get => System.Configuration.ConfigurationManager.AppSettings["ossAccessIdActiveReports"]; }
        public string AccessKey { get => System.Configuration.ConfigurationManager.AppSettings["ossAccessKeyActiveReports"]; }
        public string Endpoint { get => System.Configuration.ConfigurationManager.AppSettings["endpointActiveReports"]; }
        private string _bucketName;

        public string BucketName
        {
            get => _bucketName;
            set => _bucketName = value;
        }
        private string _prefix;
        public string Prefix
        {
            get => _prefix;
            set => _prefix = value;
        }
    }
}
