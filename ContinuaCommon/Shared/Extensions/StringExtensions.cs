using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Continua.Shared.Extensions
{
    public static class StringExtensions
    {
        private static readonly Regex VariableReference = new Regex(@"%[A-Za-z_][\w.]*%");
        private static readonly Regex UnclosedReference = new Regex(@"%[A-Za-z_][\w.]*$");

        // Protected settings are stored AES-encrypted under this key, with a fresh IV in front.
        private static readonly byte[] Key = new Rfc2898DeriveBytes("Continua protected settings", Encoding.UTF8.GetBytes("Continua.Shared"), 10000).GetBytes(32);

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

        public static string Encrypt(this string plain)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return plain;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var bytes = Encoding.UTF8.GetBytes(plain);
                    return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(bytes, 0, bytes.Length)).ToArray());
                }
            }
        }

        public static string Decrypt(this string cipher)
        {
            if (string.IsNullOrEmpty(cipher))
            {
                return cipher;
            }
            var bytes = Convert.FromBase64String(cipher);
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = bytes.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16));
                }
            }
        }

        /// <summary>
        /// True when the text holds a variable reference (%Name%), so it is only known once the
        /// build expands it; validationMessage then tells of a reference that is left unclosed.
        /// </summary>
        public static bool IsExpression(this string text, out string validationMessage)
        {
            validationMessage = null;
            if (string.IsNullOrEmpty(text) || !VariableReference.IsMatch(text))
            {
                return false;
            }
            var unclosed = UnclosedReference.Match(VariableReference.Replace(text, string.Empty));
            if (unclosed.Success)
            {
                validationMessage = $"has an unclosed variable reference '{unclosed.Value}'.";
            }
            return true;
        }

        /// <summary>
        /// The part of the text from startIndex of at most length characters; never throws for a
        /// range past the end.
        /// </summary>
        public static string SafeSubstring(this string text, int startIndex, int length)
        {
            if (text == null || startIndex >= text.Length)
                return string.Empty;
            return text.Substring(startIndex, Math.Min(length, text.Length - startIndex));
        }
    }
}
