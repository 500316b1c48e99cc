using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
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
            Description = description;
            PlugIn = plugIn;
            ReadOnly = readOnly;
        }

        public PlugInDescription Description { get; private set; }
        public PlugInDTO PlugIn { get; private set; }
        public bool ReadOnly { get; private set; }
        public RenderStyle Style { get; set; }
        public bool RenderTabsView { get; set; }
        public bool IgnoreProtection { get; set; }

        /// <summary>
        /// One row a property: its name, and an input holding the plug-in's value, named so that
        /// the form binds to a RepositoryDTO's PlugIn.
        /// </summary>
        public string Render()
        {
            var html = new StringBuilder();
            html.AppendFormat("<input type=\"hidden\" name=\"PlugIn.Name\" value=\"{0}\" />", HttpUtility.HtmlAttributeEncode(Description.Name));
            html.Append("<table class=\"plugin-properties\">");
            for (int i = 0; i < Description.Properties.Count; i++)
            {
                var name = Description.Properties[i];
                var property = PlugIn == null ? null : PlugIn.Properties.FirstOrDefault(p => p.Name == name);
                html.AppendFormat("<tr><th>{0}</th><td><input type=\"hidden\" name=\"PlugIn.Properties[{1}].Name\" value=\"{2}\" />"
                    + "<input name=\"PlugIn.Properties[{1}].Value\" value=\"{3}\"{4} /></td></tr>",
                    HttpUtility.HtmlEncode(name), i, HttpUtility.HtmlAttributeEncode(name),
                    HttpUtility.HtmlAttributeEncode(property == null ? "" : property.Value), ReadOnly ? " disabled=\"disabled\"" : "");
            }
            html.Append("</table>");
            return html.ToString();
        }
    }
}
