/*
 * Creates OBS buckets and checks whether they exist, using credentials and an endpoint read from
 * appSettings through ObsConfig. Each call builds a new ObsClient from the three settings and
 * sends a single request. Any exception is turned into false, so callers get only a success flag.
 */
using OBS;
using System;
using System.Configuration;
using System.Web;

namespace jsViewdemo.ObsUtility
{
    [Serializable]
    public class ObsConfig
    {
        /// <summary>
        /// Each getter reads appSettings on every access; a missing key gives null, which is handed
        /// to ObsClient unchanged.
        /// </summary>
        public string AccessKeyId { get => ConfigurationManager.AppSettings["accessKeyId"]; }
        public string SecretAccessKey { get => ConfigurationManager.AppSettings["secretAccessKey"]; }
        public string Endpoint { get => ConfigurationManager.AppSettings["obsendpoint"]; }
        /// <summary>
        /// BucketName and Prefix start as null and hold only what callers assign; the requests
        /// below take the bucket name as a parameter instead.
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
    public class BucketOperations
    {
        private ObsConfig obsConfig = new ObsConfig();
        /// <summary>
        /// 创建存储空间
        /// </summary>
        /// <param name="bucketName">存储空间名称</param>
        /// <returns>是否创建成功</returns>
        public bool CreateBucket(string bucketName)
        {
            try
            {
                ObsClient client = new ObsClient(obsConfig.AccessKeyId, obsConfig.SecretAccessKey, obsConfig.Endpoint);


                var request = new OBS.Model.CreateBucketRequest()
                {
                    BucketName = bucketName
                };
                // Success is judged only by the call returning; the response is not inspected.
                var result = client.CreateBucket(request);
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
                ObsClient client = new ObsClient(obsConfig.AccessKeyId, obsConfig.SecretAccessKey, obsConfig.Endpoint);

                var request = new OBS.Model.HeadBucketRequest()
                {
                    BucketName = bucketName
                };
                // False comes back both when the bucket is absent and when the request throws, for
                // example with bad credentials.
                bool result = client.HeadBucket(request);
                return result;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
