using System.Collections.Generic;
using Continua.API.PlugIns;
using Continua.Common.Services.DataTransferObjects;
using Continua.Plugins.DTO;
using Continua.Web.Utils;

namespace Continua.Web.PlugIn
{
    /// <summary>
    /// Renders a plug-in's properties as HTML inputs, filled with the values of an existing
    /// plug-in instance when there is one.
    /// </summary>
    public class PlugInPropertyRenderer
    {
        public PlugInPropertyRenderer(TimeZoneOffsetInfo timeZone, PlugInDescription description, PlugInDTO plugIn, IEnumerable<PermissionDTO> permissions, bool readOnly)
        {
            TimeZone = timeZone;
            Description = description;
            PlugIn = plugIn;
            Permissions = permissions;
            ReadOnly = readOnly;
        }

        public TimeZoneOffsetInfo TimeZone { get; private set; }
        public PlugInDescription Description { get; private set; }
        public PlugInDTO PlugIn { get; private set; }
        public IEnumerable<PermissionDTO> Permissions { get; private set; }
        public bool ReadOnly { get; private set; }
        public RenderStyle Style { get; set; }
        public bool RenderTabsView { get; set; }
        public bool IgnoreProtection { get; set; }
    }
}
