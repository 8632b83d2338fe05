using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Web;
using System.Web.Hosting;
using System.Web.Script.Serialization;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using jsViewdemo.ObsUtility;

namespace jsViewdemo
{
    public class Data
    {
        public int companyId { get; set; }
        public string appId { get; set; }
        public string accessToken { get; set; }
    }
    /// <summary>
    /// The code value is kept as a string, so comparisons against it must use string literals.
    /// </summary>
    public class TokenReslt
    {
        public string code { get; set; }
        public Data data { get; set; }
    }
    public class UpgardReslt
    {
        public string fileName { get; set; }
        public string UpgardMsg { get; set; }
        public string UpgardTime { get; set; }
    }
    public class ResultClass
    {
        public string urlId { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Web Forms page whose load handler does nothing; the classes above it are plain property
    /// bags whose property names match the JSON fields they stand for.
    /// </summary>
    public class test : System.Web.UI.Page
    {
        
        protected HtmlForm form1;
        protected void Page_Load(object sender, EventArgs e)
        {

        }


    }
}
