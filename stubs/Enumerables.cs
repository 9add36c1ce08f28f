// Stand-in for the maker's framework (NorveVia.UI.Framework), which no package registry serves.
using System;
using System.Collections.Generic;

namespace NorveVia.UI.Framework.Extensions.Enumerables
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }
    }
}
