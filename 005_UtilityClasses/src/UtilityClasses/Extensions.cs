using System;
using System.Collections.Generic;
using System.Linq;

namespace UtilityClasses.Extensions
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Replaces the first occurrence only; an empty search leaves the string unchanged.
        /// </summary>
        public static string ReplaceFirst(this string text, string search, string replace)
        {
            var index = string.IsNullOrEmpty(search) ? -1 : text.IndexOf(search, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index) + replace + text.Substring(index + search.Length);
        }

        /// <summary>
        /// The first item of each key, in order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            return items.GroupBy(key).Select(g => g.First());
        }
    }
}
