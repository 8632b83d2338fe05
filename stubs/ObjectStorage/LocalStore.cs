// The store behind the Aliyun.OSS and OBS stand-ins of this folder: the endpoint names a local
// folder, a bucket is a folder in it and an object a file, with its content type and disposition
// kept in a file of the same key under the endpoint's ".meta" folder.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObjectStorage
{
    internal class LocalStore
    {
        private readonly string root;
        private readonly string secretKey;

        public LocalStore(string endpoint, string accessKeyId, string secretKey)
        {
            if (string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(accessKeyId) || string.IsNullOrEmpty(secretKey))
                throw new ArgumentException("The endpoint, the access key id and the secret key are required.");
            root = Path.GetFullPath(endpoint);
            AccessKeyId = accessKeyId;
            this.secretKey = secretKey;
        }

        public string AccessKeyId { get; }

        public void CreateBucket(string bucketName)
        {
            if (BucketExists(bucketName))
                throw new IOException("The bucket already exists: " + bucketName);
            Directory.CreateDirectory(Path.Combine(root, bucketName));
        }

        public bool BucketExists(string bucketName)
        {
            return Directory.Exists(Path.Combine(root, bucketName));
        }

        /// <summary>
        /// A key ending in "/" is a folder: it is made as one, and its (empty) content is not kept.
        /// </summary>
        public string Put(string bucketName, string key, Stream content, string contentType, string contentDisposition)
        {
            if (!BucketExists(bucketName))
                throw new DirectoryNotFoundException("The bucket does not exist: " + bucketName);
            string path = Path.Combine(root, bucketName, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!key.EndsWith("/"))
            {
                using (FileStream file = File.Create(path))
                    content.CopyTo(file);
                string metaPath = Path.Combine(root, ".meta", bucketName, key);
                Directory.CreateDirectory(Path.GetDirectoryName(metaPath));
                File.WriteAllLines(metaPath, new[] { "Content-Type: " + contentType, "Content-Disposition: " + contentDisposition });
            }
            return Url(bucketName, key);
        }

        public Stream Get(string bucketName, string key)
        {
            return File.OpenRead(Path.Combine(root, bucketName, key));
        }

        public string Url(string bucketName, string key)
        {
            return new Uri(Path.Combine(root, bucketName, key)).AbsoluteUri;
        }

        public string Sign(string text)
        {
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }
}
