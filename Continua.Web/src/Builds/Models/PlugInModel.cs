using Continua.API.PlugIns;
using Continua.Plugins.DTO;
using Continua.Web.Utils;

namespace Continua.Web.Builds.Models
{
    public class PlugInModel
    {
        public PlugInModel(TimeZoneOffsetInfo timeZone)
        {
        }

        public PlugInDescription PlugInDescription { get; set; }
        public PlugInDTO PlugIn { get; set; }
    }
}
