// Stand-in for Syncfusion.DataSource.Extensions (Syncfusion.DataSource.Portable.dll), which no
// registry here serves: the ForEach extension and the group type the comparers receive.
using System;
using System.Collections.Generic;

namespace Syncfusion.DataSource.Extensions
{
    public static class FunctionalExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }

    public class GroupResult
    {
        public GroupResult(object key, IReadOnlyList<object> items)
        {
            Key = key;
            Items = items;
        }

        public object Key { get; }

        public IReadOnlyList<object> Items { get; }
    }
}
