/*
 * Serves print template files kept in the folder named by the "resources" app setting, choosing an
 * operation from the "action" request parameter. ProcessRequest routes to CompareFile, DeleteFile,
 * UploadFile or DownLoadFile, and each resolves the client's "fileName" through GetTemplatePath,
 * which keeps every file operation inside that folder. All four actions run under one static lock,
 * so template requests are handled one at a time. The first three write a numeric status as plain
 * text; the download writes the file bytes or sets an HTTP error status.
 */
using System;
using System.Web;
using System.Configuration;
using System.IO;

namespace jsViewdemo
{
    /// <summary>
    /// PrintTemplatesService 的摘要说明
    /// </summary>
    public class PrintTemplatesService : IHttpHandler
    {
        /// <summary>
        /// Read when each handler instance is created; since IsReusable is false, that happens on
        /// every request.
        /// </summary>
        public String resourcesPath = ConfigurationManager.AppSettings["resources"].ToString();
        /// <summary>
        /// Static, so the lock is shared by every instance and serializes all template actions
        /// across the process.
        /// </summary>
        private static readonly object lockHelper = new object();

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            context.Server.ScriptTimeout = 600000;
            string Action = context.Request["action"].ToString();

            // An action outside these four cases matches nothing and leaves the response empty.
            switch (Action)
            {
                case "CompareFile":
                    lock (lockHelper)
                    {
                        this.CompareFile(context);
                    }
                    break;
                case "DeleteFile":
                    lock (lockHelper)
                    {
                        this.DeleteFile(context);
                    }
                    break;
                case "UploadFile":
                    lock (lockHelper)
                    {
                        this.UploadFile(context);
                    }
                    break;
                case "DownLoadFile":
                    lock (lockHelper)
                    {
                        this.DownLoadFile(context);
                    }
                    break;
            }
        }

        /// <summary>
        /// 判断模板是否被修改
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public int CompareFile(HttpContext context)
        {
           
            // Response codes: 0 same version, 1 server copy newer, -1 server copy older, -2 no
            // such template, -9 bad input or any other failure.
            int result = 1;
            string destFilePath = string.Empty;
            try
            {
                string fileName = context.Request["fileName"];
                DateTime clientTime = DateTime.Parse(context.Request["clientTime"]);

                #region local file
                destFilePath = GetTemplatePath(fileName);
                bool isFileExist = File.Exists(destFilePath);
                if (!isFileExist)
                    result = -2;
                else
                {
                    FileInfo file = new FileInfo(destFilePath);
                    DateTime boltFileTime = file.LastWriteTime;
                    // Positive means the server file was written later; for example, server
                    // 12:00:30 and client 12:00:00 give 30 seconds and result 1, while a 5-second
                    // gap counts as unchanged.
                    TimeSpan timeSpan = boltFileTime - clientTime;
                    //模板未修改
                    if (timeSpan.TotalSeconds < 10 && timeSpan.TotalSeconds > -10)
                        result = 0;
                    //服务端模板比客户端新
                    else if (timeSpan.TotalSeconds > 10)
                        result = 1;
                    //服务端模板比客户端旧
                    else if (timeSpan.TotalSeconds < -10)
                        result = -1;
                }
                #endregion

            }
            catch (Exception ex)
            {
                WriteLog.WriteServiceLogs("CompareFile", ex.Message);
                result = -9;
            }
            context.Response.Write(result);
            return result;
        }

        /// <summary>
        /// 删除模板
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public int DeleteFile(HttpContext context)
        {
            int result = 1;
            string destFilePath = string.Empty;
            try
            {
                string fileName = context.Request["fileName"];

                #region local file
                destFilePath = GetTemplatePath(fileName);
                // File.Delete does not throw for a file that does not exist, so a missing template
                // still reports 1; failures such as a rejected path give -1.
                File.Delete(destFilePath);
                #endregion

            }
            catch (Exception ex)
            {
                WriteLog.WriteServiceLogs("DeleteFile", ex.Message);
                result = -1;
            }
            context.Response.Write(result);
            return result;
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="context"></param>
        public int UploadFile(HttpContext context)
        {
            int result = 1;
            string destFilePath = string.Empty;
            try
            {
                string fileName = context.Request["fileName"];
                // Throws when the request carries no posted file, which is caught and reported as
                // -1.
                HttpPostedFile uploadFile = context.Request.Files[0];

                #region local file
                destFilePath = GetTemplatePath(fileName);
                uploadFile.SaveAs(destFilePath);
                #endregion

            }
            catch (Exception ex)
            {
                WriteLog.WriteServiceLogs("UploadFile", ex.Message);
                result = -1;
            }
            context.Response.Write(result);
            return result;
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="context"></param>
        public void DownLoadFile(HttpContext context)
        {
            string destFilePath = string.Empty;
            try
            {
                string fileName = context.Request["fileName"];


                #region local file
                destFilePath = GetTemplatePath(fileName);
                
                System.IO.FileInfo file = new System.IO.FileInfo(destFilePath);


                //以字符流的形式下载文件
                FileStream fs = new FileStream(destFilePath, FileMode.Open);
                byte[] bytes = new byte[(int)fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                fs.Close();

                // Clears anything buffered, including the text/plain type set in ProcessRequest,
                // so only the attachment headers and bytes are sent.
                context.Response.Clear();
                context.Response.ClearContent();
                context.Response.ClearHeaders();
                context.Response.AddHeader("Content-Disposition", "attachment;filename=" + fileName);
                context.Response.AddHeader("Content-Length", file.Length.ToString());
                context.Response.AddHeader("Content-Transfer-Encoding", "binary");
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentEncoding = System.Text.Encoding.GetEncoding("gb2312");
                context.Response.BinaryWrite(bytes);
                context.Response.Flush();
                // End stops the request by raising ThreadAbortException, which the first catch
                // absorbs so a normal download is not logged as an error.
                context.Response.End();

                #endregion

            }
            catch (System.Threading.ThreadAbortException)
            {
                //Response.End() 结束请求
            }
            catch (Exception ex)
            {
                WriteLog.WriteServiceLogs("DownLoadFile", ex.Message);
                // A missing template becomes 404; a path rejected by GetTemplatePath or any other
                // error becomes 500.
                context.Response.StatusCode = ex is FileNotFoundException ? 404 : 500;
            }
        }
       
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves fileName against the resources folder and throws UnauthorizedAccessException
        /// when the normalized result leaves it; for example, "../web.config" resolves to the
        /// folder's parent and is rejected.
        /// </summary>
        private string GetTemplatePath(string fileName)
        {
            // The trailing separator makes the prefix test match whole folder names, so a sibling
            // such as "resources2" does not pass as being inside "resources".
            string basePath = Path.GetFullPath(resourcesPath + "/");
            string fullPath = Path.GetFullPath(resourcesPath + "/" + fileName);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Invalid template file name: " + fileName);
            return fullPath;
        }
    }
}
