/*
 * Exercises the OSS and OBS helper classes directly, in the test process, against the local-folder
 * stores whose endpoints App.config names. The constructor deletes the store folder under the
 * working directory and recreates the three endpoint folders, so each test starts with no buckets.
 * Tests check content by reading the stored files, metadata through the .meta copies, and
 * presigned URLs by parsing their Expires value. One test runs the bucket helpers in a second
 * AppDomain whose config has no secret keys.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using jsViewdemo.ObsUtility;
using jsViewdemo.OssUtility;
using Newtonsoft.Json.Linq;
using Xunit;

namespace jsViewdemo.Tests
{
    /// <summary>
    /// The helpers in-process, on the stores that App.config's endpoints name.
    /// </summary>
    public class ObjectStorageTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so this cleanup runs before each one.
        /// </summary>
        public ObjectStorageTests()
        {
            if (Directory.Exists("store"))
                Directory.Delete("store", true);
            Directory.CreateDirectory(Store("endpoint"));
            Directory.CreateDirectory(Store("endpointActiveReports"));
            Directory.CreateDirectory(Store("obsendpoint"));
        }

        private static string Store(string endpointKey)
        {
            // The local store resolves its endpoint with GetFullPath too, so paths built here
            // point at the files it writes.
            return Path.GetFullPath(ConfigurationManager.AppSettings[endpointKey]);
        }

        private static Stream Content(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private static string SavedFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The content type and disposition the store keeps beside the object.
        /// </summary>
        private static string[] Metadata(string endpointKey, string bucketName, string key)
        {
            return File.ReadAllLines(Path.Combine(Store(endpointKey), ".meta", bucketName, key));
        }

        private static long Expires(string url)
        {
            // Example: "...?Expires=1700000000&..." gives 1700000000; a URL without Expires leaves
            // the group empty and long.Parse throws.
            return long.Parse(Regex.Match(url, @"[?&]Expires=(\d+)").Groups[1].Value);
        }

        private static long UnixTime(DateTime time)
        {
            // DateTimeOffset from a local DateTime applies the local offset, so this agrees with
            // the UTC-based expiry in the URL.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        [Fact]
        public void BucketIsCreatedOnceAndThenFoundOnOssAndObs()
        {
            BucketPerform oss = new BucketPerform();
            BucketOperations obs = new BucketOperations();

            // Each array pairs the OSS answer with the OBS answer; the last line shows that a
            // second CreateBucket on an existing bucket answers false rather than throwing.
            Assert.Equal(new[] { false, false }, new[] { oss.DoesBucketExist("templates"), obs.DoesBucketExist("templates") });
            Assert.Equal(new[] { true, true }, new[] { oss.CreateBucket("templates"), obs.CreateBucket("templates") });
            Assert.Equal(new[] { true, true }, new[] { oss.DoesBucketExist("templates"), obs.DoesBucketExist("templates") });
            Assert.Equal(new[] { false, false }, new[] { oss.CreateBucket("templates"), obs.CreateBucket("templates") });
        }

        [Fact]
        public void OssObjectsAreStoredWithTheirContentTypeAndReadBack()
        {
            new BucketPerform().CreateBucket("templates");
            ObjectPerform objects = new ObjectPerform();
            string status1, status2;

            objects.PutObject("templates", "a.rdlx", Content("A"), "text/xml");
            objects.PutObject("templates", "b.rdlx", "attachment;filename=b.rdlx", Content("B"), "application/xml", out status1);
            objects.PutObject("templates", "c/c.rdlx", "attachment;filename=c.rdlx", SavedFile("C"), "application/pdf", out status2);

            Assert.Equal(new[] { "S", "S" }, new[] { status1, status2 });
            // The overload without a disposition gets "Test File" from the helper, as a.rdlx's
            // metadata shows.
            Assert.Equal(new[] { "Content-Type: text/xml", "Content-Disposition: Test File" }, Metadata("endpoint", "templates", "a.rdlx"));
            Assert.Equal(new[] { "Content-Type: application/xml", "Content-Disposition: attachment;filename=b.rdlx" }, Metadata("endpoint", "templates", "b.rdlx"));
            Assert.Equal(new[] { "Content-Type: application/pdf", "Content-Disposition: attachment;filename=c.rdlx" }, Metadata("endpoint", "templates", "c/c.rdlx"));
            string download = Path.GetTempFileName();
            foreach (string key in new[] { "a.rdlx", "b.rdlx", "c/c.rdlx" })
            {
                objects.GetObject("templates", key, download);
                // Keys a, b and c/c hold A, B and C, so each download equals the key's first
                // letter in upper case.
                Assert.Equal(key.Substring(0, 1).ToUpper(), File.ReadAllText(download));
            }
            // For a missing key, GetObject lets the store's FileNotFoundException through.
            Assert.Throws<FileNotFoundException>(() => objects.GetObject("templates", "missing.rdlx", download));
        }

        [Fact]
        public void OssFolderIsSavedAndObjectUrlsExpireAsAsked()
        {
            new BucketPerform().CreateBucket("templates");
            ObjectPerform objects = new ObjectPerform();

            Assert.True(objects.SaveFolder("templates", "reports"));
            Assert.True(Directory.Exists(Path.Combine(Store("endpoint"), "templates", "reports")));
            string hour = objects.GetObjectUrl("templates", "a.rdlx");
            string years = objects.GetObjectUrl("templates", "a.rdlx", 2);

            Assert.StartsWith(new Uri(Path.Combine(Store("endpoint"), "templates", "a.rdlx")).AbsoluteUri + "?", hour);
            Assert.Contains("Signature=", hour);
            // Expires is fixed just before this line reads the clock, so it may be up to 60
            // seconds earlier but never later. Example: expiry 10:00:00 plus 1h, clock 10:00:01
            // plus 1h, difference -1.
            Assert.InRange(Expires(hour) - UnixTime(DateTime.Now.AddHours(1)), -60, 0);
            Assert.InRange(Expires(years) - UnixTime(DateTime.Now.AddYears(2)), -60, 0);
        }

        [Fact]
        public void ActiveReportsAccountStoresReadsAndSignsInItsOwnStore()
        {
            // The bucket is made as a plain folder, because no bucket helper is used for this
            // account.
            Directory.CreateDirectory(Path.Combine(Store("endpointActiveReports"), "reports"));
            ActiveReportsObjectPerform objects = new ActiveReportsObjectPerform();
            string status;

            Assert.True(objects.SaveFolder("reports", "2026"));
            objects.PutObject("reports", "a.rdlx", Content("A"), "text/xml");
            objects.PutObject("reports", "b.rdlx", Content("B"), "application/xml", out status);
            string download = Path.GetTempFileName();
            objects.GetObject("reports", "b.rdlx", download);

            Assert.Equal("S", status);
            Assert.True(Directory.Exists(Path.Combine(Store("endpointActiveReports"), "reports", "2026")));
            Assert.Equal("Content-Type: text/xml", Metadata("endpointActiveReports", "reports", "a.rdlx")[0]);
            Assert.Equal("Content-Type: application/xml", Metadata("endpointActiveReports", "reports", "b.rdlx")[0]);
            Assert.Equal("B", File.ReadAllText(download));
            Assert.Throws<FileNotFoundException>(() => objects.GetObject("reports", "missing.rdlx", download));
            Assert.StartsWith(new Uri(Path.Combine(Store("endpointActiveReports"), "reports", "b.rdlx")).AbsoluteUri + "?", objects.GetObjectUrl("reports", "b.rdlx"));
            // With 1 as the lifetime, this account's URL expires a year ahead, so the number
            // counts years here too.
            Assert.InRange(Expires(objects.GetObjectUrl("reports", "b.rdlx", 1)) - UnixTime(DateTime.Now.AddYears(1)), -60, 0);
        }

        [Fact]
        public void ObsObjectsAreStoredWithTheirContentTypeAndAnswerTheirUrl()
        {
            new BucketOperations().CreateBucket("templates");
            ObjectOperations objects = new ObjectOperations();
            string status1, status2;

            string url = objects.PutObject("templates", "a.rdlx", "attachment;filename=a.rdlx", Content("A"), "text/xml", out status1);
            string json = objects.PutObject("templates", "b.rdlx", "inline", SavedFile("B"), "application/pdf", out status2);

            Assert.Equal(new[] { "S", "S" }, new[] { status1, status2 });
            // The stream overload answers the object URL, a file URI here, so LocalPath reads the
            // content back.
            Assert.Equal("A", File.ReadAllText(new Uri(url).LocalPath));
            // The file-path overload answers JSON text holding ObjectUrl instead of the bare URL.
            Assert.Equal("B", File.ReadAllText(new Uri((string)JObject.Parse(json)["ObjectUrl"]).LocalPath));
            Assert.Equal(new[] { "Content-Type: text/xml", "Content-Disposition: attachment;filename=a.rdlx" }, Metadata("obsendpoint", "templates", "a.rdlx"));
            Assert.Equal(new[] { "Content-Type: application/pdf", "Content-Disposition: inline" }, Metadata("obsendpoint", "templates", "b.rdlx"));
        }

        [Fact]
        public void PutObjectIntoAMissingBucketAnswersStatusEAndTheMessage()
        {
            string ossStatus, obsStatus;

            // No "missing" bucket exists, so the store throws; the helpers catch this, set status
            // E and answer the message, which names the bucket.
            string ossMessage = new ObjectPerform().PutObject("missing", "a.rdlx", "inline", Content("A"), "text/xml", out ossStatus);
            string obsMessage = new ObjectOperations().PutObject("missing", "a.rdlx", "inline", Content("A"), "text/xml", out obsStatus);

            Assert.Equal(new[] { "E", "E" }, new[] { ossStatus, obsStatus });
            Assert.Contains("missing", ossMessage);
            Assert.Contains("missing", obsMessage);
        }

        [Fact]
        public void MissingKeyMakesCreateBucketAnswerFalse()
        {
            // Gives each store only an endpoint and an access key id; CreateBucket must then
            // answer false instead of throwing.
            string config = Path.GetFullPath("store/nokey.config");
            File.WriteAllText(config, "<configuration><appSettings><add key='endpoint' value='store/oss' /><add key='ossAccessId' value='id' />"
                + "<add key='obsendpoint' value='store/obs' /><add key='accessKeyId' value='id' /></appSettings></configuration>");
            // ConfigurationManager reads one config file per AppDomain, so a new domain loads this
            // file without touching the test domain's settings.
            AppDomain domain = AppDomain.CreateDomain("nokey", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The results come back through the domain's SetData, read here with GetData.
                domain.DoCallBack(CreateBuckets);

                Assert.Equal(new object[] { false, false }, new[] { domain.GetData("oss"), domain.GetData("obs") });
                Assert.False(Directory.Exists(Path.Combine(Store("endpoint"), "templates")));
            }
            finally
            {
                // Unloading in finally keeps a failed assert from leaving the domain loaded.
                AppDomain.Unload(domain);
            }
        }

        private static void CreateBuckets()
        {
            AppDomain.CurrentDomain.SetData("oss", new BucketPerform().CreateBucket("templates"));
            AppDomain.CurrentDomain.SetData("obs", new BucketOperations().CreateBucket("templates"));
        }
    }
}
