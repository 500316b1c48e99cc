using System;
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

        /// <summary>
        /// "NotStarted" gives "Not Started".
        /// </summary>
        public static string DeCamelCase(this string value)
        {
            return value == null ? null : Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }

        /// <summary>
        /// The id as text, or the empty string when there is none.
        /// </summary>
        public static string StringOrDefault(this Guid? value)
        {
            return value.HasValue ? value.Value.ToString() : string.Empty;
        }
    }
}
