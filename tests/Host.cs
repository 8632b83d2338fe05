/*
 * Starts the site with bash start.sh once before the "host" collection's tests run and stops it
 * after them, then deletes the templates and log folders of company ids starting with 700. Its
 * paths come from climbing from the test binaries to the folder holding start.sh, whose src folder
 * is the web root; tests use Get against the fixed loopback Url and Clear for their leftovers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Xunit;

namespace jsViewdemo.Tests
{
    /// <summary>
    /// The program as its user starts it: start.sh, run once for the tests of the "host" collection.
    /// Test templates and logs belong to company ids 7000 to 7009.
    /// </summary>
    public class Host : IDisposable
    {
        public const string Url = "http://127.0.0.1:8090/";
        public static readonly string WebRoot = Path.Combine(FindTop(), "src");
        public static readonly string Templates = Path.Combine(WebRoot, "Templates");

        public Host()
        {
            Run("start.sh");
        }

        public void Dispose()
        {
            Run("start.sh stop");
            // The prefix "700" covers ids 7000 to 7009.
            Clear("700");
        }

        public static string Get(string url)
        {
            using (WebClient client = new WebClient())
                return client.DownloadString(url);
        }

        /// <summary>
        /// Removes the templates and logs of the company ids that start with prefix.
        /// </summary>
        public static void Clear(string prefix)
        {
            foreach (string file in Directory.GetFiles(Templates, "T_" + prefix + "*"))
                File.Delete(file);
            string logs = Path.Combine(WebRoot, "Logs");
            if (Directory.Exists(logs))
                foreach (string folder in Directory.GetDirectories(logs, prefix + "*"))
                    Directory.Delete(folder, true);
        }

        private static void Run(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("bash", arguments) { WorkingDirectory = Path.GetDirectoryName(WebRoot), UseShellExecute = false }))
            {
                // A nonzero exit throws, so a failed start fails the fixture instead of letting
                // tests reach a server that isn't running.
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("bash " + arguments + " exited with " + process.ExitCode);
            }
        }

        private static string FindTop()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs one folder per pass; TrimEnd first drops a trailing separator, since
            // GetDirectoryName of "a/b/" gives "a/b" rather than "a".
            while (!File.Exists(Path.Combine(folder, "start.sh")))
                folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
            return folder;
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
