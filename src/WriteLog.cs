/*
 * Appends timestamped lines to text files under a Logs folder in the application's base directory:
 * one file per service action, or one per company and upgrade kind, except that the "uplog" kind
 * overwrites its file with the latest text. Every write holds the one static lock, so concurrent
 * requests in the process never write at the same time.
 */
using System;
using System.IO;

namespace jsViewdemo
{
    /// <summary>
    /// 日志写入,存放于站点目录下的 Logs 文件夹
    /// </summary>
    public static class WriteLog
    {
        private static readonly object lockHelper = new object();

        /// <summary>
        /// 模板服务日志:Logs/Service/{action}.txt
        /// </summary>
        public static void WriteServiceLogs(string action, string message)
        {
            Append(Path.Combine(LogRoot(), "Service"), action + ".txt", message);
        }

        /// <summary>
        /// 模板升级日志:kind 为 uplog 时 Logs/{cid}/Upgrade/uplog.txt 保存升级结果本身,其他 kind 追加到 {kind}.txt
        /// </summary>
        public static void WriteUpgradeLogs(int cid, string kind, string text)
        {
            string folder = Path.Combine(LogRoot(), cid.ToString(), "Upgrade");
            // Example: cid 7000 with kind "error" appends to Logs/7000/Upgrade/error.txt, while
            // kind "uplog" replaces Logs/7000/Upgrade/uplog.txt.
            if (kind != "uplog")
            {
                Append(folder, kind + ".txt", text);
                return;
            }
            lock (lockHelper)
            {
                Directory.CreateDirectory(folder);
                // Written without the timestamp that Append adds, so the file holds exactly the
                // given text.
                File.WriteAllText(Path.Combine(folder, "uplog.txt"), text);
            }
        }

        private static string LogRoot()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        }

        private static void Append(string folder, string fileName, string text)
        {
            lock (lockHelper)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, fileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
            }
        }
    }
}
