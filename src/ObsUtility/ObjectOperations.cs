/*
 * Uploads one object to an OBS bucket, either from an open stream or from a local file path, with
 * a content type and content disposition supplied by the caller. Both overloads build a new
 * ObsClient from ObsConfig's settings and report the outcome through the out parameter status. On
 * success status is "S" and the method returns the object URL or the response as JSON; on failure
 * it is "E" and the method returns the exception message. The returned string means something
 * different in each case, so callers must check status first.
 */
using Newtonsoft.Json;
using OBS;
using System;
using System.Web;

namespace jsViewdemo.ObsUtility
{
    public class ObjectOperations
    {
        private ObsConfig obsConfig = new ObsConfig();
        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="bucketName">存储空间名称</param>
        /// <param name="fullName">对象名称</param>
        /// <param name="fs">文件流</param>
        /// <returns>文件URL</returns>
        public string PutObject(string bucketName, string fullName, string contDesp, System.IO.Stream fs, string contentType, out string status)
        {
            try
            {
                
                status = "";
                // Only records the bucket on this instance's ObsConfig; the request below uses
                // bucketName directly.
                obsConfig.BucketName = bucketName;
                ObsClient client = new ObsClient(obsConfig.AccessKeyId, obsConfig.SecretAccessKey, obsConfig.Endpoint);
                var request = new OBS.Model.PutObjectRequest()
                {
                    BucketName = bucketName,
                    ObjectKey = fullName,
                    InputStream = fs,
                    ContentType = contentType,
                    ContentDisposition = contDesp
                };
                var result = client.PutObject(request);
                status = "S";
                // The stream overload returns only the object URL from the response.
                return result.ObjectUrl;
            }
            catch (Exception ex)
            {
                status = "E";
                return ex.Message;
            }
        }

        public string PutObject(string bucketName, string fullName, string contDesp, string filePath, string contentType, out string status)
        {
            try
            {
                status = "";
                obsConfig.BucketName = bucketName;
                ObsClient client = new ObsClient(obsConfig.AccessKeyId, obsConfig.SecretAccessKey, obsConfig.Endpoint);
                var request = new OBS.Model.PutObjectRequest()
                {
                    BucketName = bucketName,
                    ObjectKey = fullName,
                    FilePath = filePath,
                    ContentType = contentType,
                    ContentDisposition = contDesp
                };
                var result = client.PutObject(request);
                status = "S";
                // The file overload returns the whole response serialized by Json.NET instead of
                // just the URL.
                return Newtonsoft.Json.JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                status = "E";
                return ex.Message;
            }
        }
    }
}
