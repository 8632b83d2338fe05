/*
 * Two classes share the main OSS account configured in OssConfig. BucketPerform creates buckets
 * and checks whether one exists. ObjectPerform creates folder markers, uploads from a stream or a
 * file path, signs GET URLs and downloads objects to local files. Every method builds a new
 * Aliyun.OSS client from OssConfig's endpoint and keys. The bucket, folder and upload methods
 * catch all exceptions and answer with false or the exception message, plus status "E" in the
 * overloads that have it; the URL and download methods let exceptions through.
 */
using System;
using System.Web;
using System.IO;
using System.Web.Hosting;
namespace jsViewdemo.OssUtility
{
    public class BucketPerform
    {
        private OssConfig ossConfig = new OssConfig();
        /// <summary>
        /// 创建存储空间
        /// </summary>
        /// <param name="bucketName">存储空间名称</param>
        /// <returns>是否创建成功</returns>
        public bool CreateBucket(string bucketName)
        {
            try
            {
                Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
                // Success is judged only by the call returning without an exception.
                client.CreateBucket(bucketName);

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// 判断存储空间是否存在
        /// </summary>
        /// <param name="bucketName">存储空间名称</param>
        /// <returns>是否存在</returns>
        public bool DoesBucketExist(string bucketName)
        {
            try
            {
                Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
                // False covers both a missing bucket and any failure of the check itself, such as
                // a bad endpoint.
                bool result = client.DoesBucketExist(bucketName);
                return result;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }

    public class ObjectPerform
    {

        /// <summary>
        /// Holds the bucket last set by PutObject or GetObject; each instance has its own copy.
        /// </summary>
        private OssConfig ossConfig = new OssConfig();
        public bool SaveFolder(string bucketName, string folderName)
        {
            try
            {
                Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
                // The marker key is folderName plus "/", uploaded with an empty body:
                // "docs/images" becomes "docs/images/", and a name that already ends in "/" gets a
                // second slash.
                string key = folderName + "/";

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
        /// Success returns result.ToString() and failure the exception message; with no status
        /// flag, the caller cannot tell them apart by type.
        /// </summary>
        public string PutObject(string bucketName, string fullName, Stream fs, string contentType)
        {
            try
            {
                ossConfig.BucketName = bucketName;
                Aliyun.OSS.ObjectMetadata objectMetaData = new Aliyun.OSS.ObjectMetadata();
                objectMetaData.ContentType = contentType;
                // This overload always sends the same fixed Content-Disposition, unlike the
                // overloads below that take contDesp.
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

        /// <summary>
        /// contDesp and contentType are stored with the object as its metadata; status is
        /// "S" or "E".
        /// </summary>
        public string PutObject(string bucketName, string fullName, string contDesp, Stream fs, string contentType, out string status)
        {
            try
            {
                // Starts empty; only "S" or "E" ever reaches the caller, because both the success
                // path and the catch overwrite it.
                status = "";
                ossConfig.BucketName = bucketName;
                Aliyun.OSS.ObjectMetadata objectMetaData = new Aliyun.OSS.ObjectMetadata();
                objectMetaData.ContentType = contentType;
                objectMetaData.ContentDisposition = contDesp;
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

        /// <summary>
        /// Same as the stream overload, but the client reads the upload from the local file at
        /// filePath.
        /// </summary>
        public string PutObject(string bucketName, string fullName, string contDesp, string filePath, string contentType, out string status)
        {
            try
            {
                status = "";
                ossConfig.BucketName = bucketName;
                Aliyun.OSS.ObjectMetadata objectMetaData = new Aliyun.OSS.ObjectMetadata();
                objectMetaData.ContentType = contentType;
                objectMetaData.ContentDisposition = contDesp;
                Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
                // filePath is handed to the client unchanged, so a relative path resolves against
                // the process working directory.
                Aliyun.OSS.PutObjectResult result = client.PutObject(ossConfig.BucketName, fullName, filePath, objectMetaData);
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
            // The URL is signed to expire one hour after the local time of the call.
            generatePresignedUriRequest.Expiration = DateTime.Now.AddHours(1);
            var uri = client.GeneratePresignedUri(generatePresignedUriRequest);
            return uri.OriginalString;
        }
        public string GetObjectUrl(string bucketName, string key, int expirationYear)
        {
            Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
            var generatePresignedUriRequest = new Aliyun.OSS.GeneratePresignedUriRequest(bucketName, key, Aliyun.OSS.SignHttpMethod.Get);
            // Expiry is counted in whole years from now, so expirationYear 1 gives about a year; a
            // value that pushes past DateTime's range makes AddYears throw.
            generatePresignedUriRequest.Expiration = DateTime.Now.AddYears(expirationYear);
            var uri = client.GeneratePresignedUri(generatePresignedUriRequest);
            return uri.OriginalString;
        }

        /// <summary>
        /// Errors propagate to the caller; FileMode.Create overwrites any existing file.
        /// </summary>
        public void GetObject(string bucketName, string key, string fileToDownload)
        {
            Aliyun.OSS.OssClient client = new Aliyun.OSS.OssClient(ossConfig.Endpoint, ossConfig.AccessId, ossConfig.AccessKey);
            // Recorded on ossConfig before the fetch, so it stays set even if the fetch throws.
            ossConfig.BucketName = bucketName;
            Aliyun.OSS.OssObject ossObject = client.GetObject(ossConfig.BucketName, key);
            using (Stream stream = ossObject.Content)
            {
                byte[] buf = new byte[1024];
                using (var fst = System.IO.File.Open(fileToDownload, FileMode.Create))
                {
                    int length = 0;
                    // Loops until Read returns 0 at the end of the stream, and each pass writes
                    // only the bytes read; for example, 2500 bytes go as 1024, 1024 and 452.
                    while ((length = stream.Read(buf, 0, 1024)) != 0)
                    {
                        fst.Write(buf, 0, length);
                    }
                }
            }
        }
    }




    [Serializable]
    public class OssConfig
    {
        /// <summary>
        /// Read from appSettings on each access; a missing key yields null, which is passed
        /// unchanged to every OssClient constructor.
        /// </summary>
        public string AccessId { get => System.Configuration.ConfigurationManager.AppSettings["ossAccessId"]; }
        public string AccessKey { get => System.Configuration.ConfigurationManager.AppSettings["ossAccessKey"]; }
        public string Endpoint { get => System.Configuration.ConfigurationManager.AppSettings["endpoint"]; }
        /// <summary>
        /// BucketName is written by PutObject and GetObject; Prefix starts as null and holds only
        /// what callers assign.
        /// </summary>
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
