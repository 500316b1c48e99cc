using System.Web;

namespace Continua.Web
{
    public static class Helpers
    {
        /// <summary>
        /// The HTML link of a quick link in the page's task menu.
        /// </summary>
        public static string GenerateQuickLink(string text, string url, string elementId = null)
        {
            var id = elementId == null ? "" : " id=\"" + HttpUtility.HtmlAttributeEncode(elementId) + "\"";
            return "<a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\"" + id + ">" + HttpUtility.HtmlEncode(text) + "</a>";
        }
    }
}
