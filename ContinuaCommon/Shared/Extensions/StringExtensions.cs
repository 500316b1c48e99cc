using System.Text.RegularExpressions;

namespace Continua.Shared.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The text as a URL slug: lower case, each run of other characters than letters and
        /// digits becomes one dash, e.g. "My Project 2" gives "my-project-2".
        /// </summary>
        public static string Slugify(this string text)
        {
            return Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        }
    }
}
