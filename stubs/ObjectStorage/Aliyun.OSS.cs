// Stand-in for the Aliyun OSS client, which no registry here serves: only the members that
// jsViewdemo.OssUtility calls, storing through LocalStore on this machine.
using System;
using System.IO;
using ObjectStorage;

namespace Aliyun.OSS
{
    public enum SignHttpMethod
    {
        Get
    }

    public class ObjectMetadata
    {
        public string ContentType { get; set; }
        public string ContentDisposition { get; set; }
    }

    public class PutObjectResult
    {
    }

    public class OssObject
    {
        public Stream Content { get; internal set; }
    }

    public class GeneratePresignedUriRequest
    {
        public GeneratePresignedUriRequest(string bucketName, string key, SignHttpMethod method)
        {
            BucketName = bucketName;
            Key = key;
            Method = method;
        }

        public string BucketName { get; }
        public string Key { get; }
        public SignHttpMethod Method { get; }
        public DateTime Expiration { get; set; }
    }

    public class OssClient
    {
        private readonly LocalStore store;

        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
            store = new LocalStore(endpoint, accessKeyId, accessKeySecret);
        }

        public void CreateBucket(string bucketName)
        {
            store.CreateBucket(bucketName);
        }

        public bool DoesBucketExist(string bucketName)
        {
            return store.BucketExists(bucketName);
        }

        public PutObjectResult PutObject(string bucketName, string key, Stream content)
        {
            return PutObject(bucketName, key, content, new ObjectMetadata());
        }

        public PutObjectResult PutObject(string bucketName, string key, Stream content, ObjectMetadata metadata)
        {
            store.Put(bucketName, key, content, metadata.ContentType, metadata.ContentDisposition);
            return new PutObjectResult();
        }

        public PutObjectResult PutObject(string bucketName, string key, string fileToUpload, ObjectMetadata metadata)
        {
            using (Stream content = File.OpenRead(fileToUpload))
                return PutObject(bucketName, key, content, metadata);
        }

        public OssObject GetObject(string bucketName, string key)
        {
            // A missing key throws FileNotFoundException here, while the OSS client throws its
            // OssException.
            return new OssObject { Content = store.Get(bucketName, key) };
        }

        /// <summary>
        /// The object's URL, with its expiry (Unix seconds) and an HMAC-SHA1 signature, made with
        /// the secret key, of the method, the expiry and "/bucket/key".
        /// </summary>
        public Uri GeneratePresignedUri(GeneratePresignedUriRequest request)
        {
            long expires = (long)(request.Expiration.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // The signed text leaves out the empty Content-MD5 and Content-Type lines that OSS
            // places before the expiry, and the URL is a local file URI.
            string signature = store.Sign(request.Method.ToString().ToUpperInvariant() + "\n" + expires + "\n/" + request.BucketName + "/" + request.Key);
            return new Uri(store.Url(request.BucketName, request.Key) + "?Expires=" + expires
                + "&OSSAccessKeyId=" + Uri.EscapeDataString(store.AccessKeyId) + "&Signature=" + Uri.EscapeDataString(signature));
        }
    }
}
