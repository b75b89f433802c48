/*
 * LINQ-style helpers that run an action on each item with or without its index, cut a sequence
 * into arrays of a fixed size, compare two sequences as multisets, and append items lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static void Each<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in source)
            {
                action(item, index++);
            }
        }

        /// <summary>
        /// Lazy: the source is read only as batches are requested. Example: 5 items with size 2
        /// give [a,b], [c,d], [e]; an empty source yields nothing.
        /// </summary>
        public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> source, int size)
        {
            var batch = new List<T>(size);
            foreach (var item in source)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch.ToArray();
                    // ToArray copies the items before Clear, so the list can be reused for the
                    // next batch without changing arrays already handed out.
                    batch.Clear();
                }
            }

            if (batch.Count > 0)
            {
                yield return batch.ToArray();
            }
        }

        public static bool IsEquivalentTo<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            var firstItems = first.ToList();
            var secondItems = second.ToList();
            // Order is ignored but counts matter: each item of the first list must remove one
            // equal item from a copy of the second, so [1,1,2] against [1,2,2] is false because
            // the second 1 finds nothing left to remove.
            return firstItems.Count == secondItems.Count && firstItems.All(secondItems.Remove);
        }

        /// <summary>
        /// Deferred: the source is enumerated only when the result is, and the extra items follow
        /// it in the order given.
        /// </summary>
        public static IEnumerable<T> AppendItem<T>(this IEnumerable<T> source, params T[] items)
        {
            foreach (var item in source)
            {
                yield return item;
            }

            foreach (var item in items)
            {
                yield return item;
            }
        }
    }
}
