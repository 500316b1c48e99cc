/*
 * Holds one page of results together with the total count, and enumerates the page's items so
 * callers can loop over it like any sequence.
 */
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Continua.Shared
{
    /// <summary>
    /// One page of items and the count of all items across the pages.
    /// </summary>
    [JsonObject]
    public class PageableEnumeration<T> : IEnumerable<T>
    {
        public PageableEnumeration()
        {
            Items = new List<T>();
        }

        public PageableEnumeration(IEnumerable<T> items, int totalCount)
        {
            // Copies the items into a new list, so a null items argument throws
            // ArgumentNullException.
            Items = new List<T>(items);
            TotalCount = totalCount;
        }

        /// <summary>
        /// Builds a new empty instance on each read, with TotalCount 0, so one caller's changes
        /// never reach another.
        /// </summary>
        public static PageableEnumeration<T> Empty => new PageableEnumeration<T>();

        public List<T> Items { get; set; }
        public int TotalCount { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
