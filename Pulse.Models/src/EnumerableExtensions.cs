using System;
using System.Collections.Generic;

namespace Pulse.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action on every item in order, for sequences that are not a List.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }
}
