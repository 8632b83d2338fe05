// Stand-in for the Huawei OBS client, which no registry here serves: only the members that
// jsViewdemo.ObsUtility calls, storing through LocalStore on this machine.
using System.IO;
using ObjectStorage;

namespace OBS
{
    public class ObsClient
    {
        private readonly LocalStore store;

        public ObsClient(string accessKeyId, string secretAccessKey, string endpoint)
        {
            store = new LocalStore(endpoint, accessKeyId, secretAccessKey);
        }

        public Model.CreateBucketResponse CreateBucket(Model.CreateBucketRequest request)
        {
            store.CreateBucket(request.BucketName);
            return new Model.CreateBucketResponse();
        }

        public bool HeadBucket(Model.HeadBucketRequest request)
        {
            return store.BucketExists(request.BucketName);
        }

        /// <summary>
        /// Uploads InputStream (left open for its owner) or, when it is null, the file at FilePath.
        /// </summary>
        public Model.PutObjectResponse PutObject(Model.PutObjectRequest request)
        {
            using (Stream file = request.InputStream == null ? File.OpenRead(request.FilePath) : null)
                return new Model.PutObjectResponse
                {
                    ObjectUrl = store.Put(request.BucketName, request.ObjectKey, request.InputStream ?? file, request.ContentType, request.ContentDisposition)
                };
        }
    }
}

namespace OBS.Model
{
    public class CreateBucketRequest
    {
        public string BucketName { get; set; }
    }

    public class CreateBucketResponse
    {
    }

    public class HeadBucketRequest
    {
        public string BucketName { get; set; }
    }

    public class PutObjectRequest
    {
        public string BucketName { get; set; }
        public string ObjectKey { get; set; }
        public Stream InputStream { get; set; }
        public string FilePath { get; set; }
        public string ContentType { get; set; }
        public string ContentDisposition { get; set; }
    }

    public class PutObjectResponse
    {
        public string ObjectUrl { get; set; }
    }
}
