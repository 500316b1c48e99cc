/*
 * Compares two strings piece by piece, alternating runs of text with runs of digits.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Orders text with its runs of digits compared as numbers: "Build2" before "Build10".
    /// </summary>
    public class NaturalComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // A null sorts before any string, and two nulls are equal.
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;
            // Splitting on a captured digit group keeps the digits, so odd indexes hold the number
            // runs: "Build10" gives "Build", "10", "".
            var left = Regex.Split(x, "([0-9]+)");
            var right = Regex.Split(y, "([0-9]+)");
            for (int i = 0; i < left.Length && i < right.Length; i++)
            {
                // Number runs of different lengths are ordered by their length without leading
                // zeros: "2" against "10" gives 1 against 2, so "Build2" comes first; equal
                // trimmed lengths fall through to a case-insensitive ordinal comparison.
                int result = i % 2 == 1 && left[i].Length != right[i].Length
                    ? left[i].TrimStart('0').Length.CompareTo(right[i].TrimStart('0').Length)
                    : 0;
                if (result == 0)
                    result = string.Compare(left[i], right[i], StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                    return result;
            }
            return left.Length.CompareTo(right.Length);
        }
    }
}
