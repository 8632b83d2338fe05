using System.Web;

namespace jsViewdemo.ObsUtility
{
}
