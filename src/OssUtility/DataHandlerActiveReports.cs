using System.Web;
using System.Web.Hosting;

namespace jsViewdemo.OssUtility
{
}
