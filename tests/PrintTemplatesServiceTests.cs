/*
 * Drives the running site's PrintTemplatesServiceHandler over HTTP through the shared host
 * fixture: it uploads templates as files, then downloads, compares and deletes them by name. Every
 * template belongs to company 7000, whose templates and logs the constructor clears before each
 * test. Compare sends a client time as "yyyy-MM-dd HH:mm:ss" and answers the handler's code as
 * text.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace jsViewdemo.Tests
{
    [Collection("host")]
    public class PrintTemplatesServiceTests
    {
        private const string Service = Host.Url + "PrintTemplatesServiceHandler.ashx?action=";

        public PrintTemplatesServiceTests()
        {
            Host.Clear("7000");
        }

        private static string Upload(string fileName, byte[] bytes)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            using (WebClient client = new WebClient())
            {
                // WebClient.UploadFile posts the file as multipart form data.
                byte[] answer = client.UploadFile(Service + "UploadFile&fileName=" + fileName, path);
                File.Delete(path);
                return System.Text.Encoding.UTF8.GetString(answer);
            }
        }

        private static string Compare(string fileName, DateTime clientTime)
        {
            return Compare(fileName, clientTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        private static string Compare(string fileName, string clientTime)
        {
            return Host.Get(Service + "CompareFile&fileName=" + Uri.EscapeDataString(fileName) + "&clientTime=" + Uri.EscapeDataString(clientTime));
        }

        [Fact]
        public void PageRendersItsForm()
        {
            Assert.Contains("<form method=\"post\" action=\"json.aspx\" id=\"form1\">", Host.Get(Host.Url + "json.aspx"));
        }

        [Fact]
        public void UploadedTemplateDownloadsAsTheSameAttachment()
        {
            byte[] bytes = { 0x3c, 0x52, 0x3e, 0x00, 0xff, 0x0a };
            Assert.Equal("1", Upload("T_7000_SC001.rdlx", bytes));
            // A GET with no file body answers -1.
            Assert.Equal("-1", Host.Get(Service + "UploadFile&fileName=T_7000_SC005.rdlx"));

            using (WebClient client = new WebClient())
            {
                Assert.Equal(bytes, client.DownloadData(Service + "DownLoadFile&fileName=T_7000_SC001.rdlx"));
                Assert.Equal("attachment;filename=T_7000_SC001.rdlx", client.ResponseHeaders["Content-Disposition"]);
            }
        }

        [Fact]
        public void DeletedTemplateComparesAsMissingAndIsNotFound()
        {
            Upload("T_7000_SC002.rdlx", new byte[] { 1 });
            Assert.Equal("0", Compare("T_7000_SC002.rdlx", DateTime.Now));

            Assert.Equal("1", Host.Get(Service + "DeleteFile&fileName=T_7000_SC002.rdlx"));

            // After deletion, CompareFile answers -2 and DownLoadFile answers HTTP 404.
            Assert.Equal("-2", Compare("T_7000_SC002.rdlx", DateTime.Now));
            WebException missing = Assert.Throws<WebException>(() => Host.Get(Service + "DownLoadFile&fileName=T_7000_SC002.rdlx"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
        }

        [Fact]
        public void CompareFileTellsWhetherTheServerTemplateIsNewer()
        {
            Upload("T_7000_SC003.rdlx", new byte[] { 1 });

            // Per these cases, 1 means the server copy is newer than the client time, -1 that it
            // is older, and 0 that the two are close; a 5-second gap still counts as close.
            Assert.Equal("0", Compare("T_7000_SC003.rdlx", DateTime.Now.AddSeconds(-5)));
            Assert.Equal("1", Compare("T_7000_SC003.rdlx", DateTime.Now.AddHours(-1)));
            Assert.Equal("-1", Compare("T_7000_SC003.rdlx", DateTime.Now.AddHours(1)));
        }

        [Fact]
        public void CompareFileAnswersMinusNineForABadTimeOrAPathOutOfTheFolder()
        {
            Upload("T_7000_SC004.rdlx", new byte[] { 1 });

            Assert.Equal("-9", Compare("T_7000_SC004.rdlx", "yesterday"));
            // A name that climbs out of the Templates folder answers -9, the same code as an
            // unparsable time.
            Assert.Equal("-9", Compare("../Web.config", DateTime.Now));
        }
    }
}
