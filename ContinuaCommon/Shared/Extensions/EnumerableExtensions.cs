using System;
using System.Collections.Generic;

namespace Continua.Shared.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on each item in order; an exception stops the loop and propagates.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static void AddIfNotNull<T>(this ICollection<T> list, T item)
        {
            if (item != null)
            {
                list.Add(item);
            }
        }
    }
}
