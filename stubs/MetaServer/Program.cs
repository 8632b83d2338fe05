// Stand-in for the new platform's metadata server (its auth-server and meta-server), which belongs
// to the platform's maker and can't be had here: the three calls PrintTemplatesUpgrade makes,
// answered on loopback from a data file of modules, their structures and their fields.
// Usage: mono MetaServer.exe <prefix, e.g. http://127.0.0.1:8091/> <appId> <appSecret> <data file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MetaServer
{
    /// <summary>
    /// Answers one request at a time.
    /// </summary>
    public static class Program
    {
        private static readonly HashSet<string> tokens = new HashSet<string>();

        public static void Main(string[] args)
        {
            JObject data = JObject.Parse(File.ReadAllText(args[3], Encoding.UTF8));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Metadata server stand-in on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                object answer;
                try
                {
                    answer = Answer(context.Request, args[1], args[2], data);
                }
                catch (Exception err)
                {
                    answer = new { code = "500", message = err.Message };
                }
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json;charset=UTF-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static object Answer(HttpListenerRequest request, string appId, string appSecret, JObject data)
        {
            string path = request.Url.AbsolutePath.TrimStart('/');
            if (path == "auth-server/open/acquire_token")
            {
                JObject app = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                if ((string)app["appId"] != appId || (string)app["appSecret"] != appSecret)
                    return new { code = "401", message = "Unknown appId or appSecret" };
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return new { code = "0", data = new { companyId = (int)data["companyId"], appId, accessToken = token } };
            }
            if (!tokens.Contains(request.Headers["accessToken"] ?? ""))
                return new { code = "401", message = "Invalid accessToken" };
            string moduleCode = request.QueryString["moduleCode"];
            if (!(data["modules"][moduleCode ?? ""] is JArray structs))
                return new { code = "404", message = "Unknown module: " + moduleCode };
            if (path == "meta-server/pure/config/getModuleStructList")
                return new { code = "0", data = structs.Select(s => new { moduleCode, cnStructName = (string)s["cnStructName"], strutId = (string)s["strutId"] }) };
            if (path == "meta-server/pure/config/reportSet")
            {
                JToken found = structs.FirstOrDefault(s => (string)s["strutId"] == request.QueryString["structId"]);
                if (found == null)
                    return new { code = "404", message = "Unknown structure: " + request.QueryString["structId"] };
                return new { code = "0", data = found["fields"] };
            }
            return new { code = "404", message = "Unknown call: " + path };
        }
    }
}
