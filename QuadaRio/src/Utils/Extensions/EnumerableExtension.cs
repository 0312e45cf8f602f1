using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaRio.Utils.Extensions
{
    public static class EnumerableExtension
    {
        /// <summary>
        /// A version of .Average that ignores NaNs instead of panicking because of them.
        /// </summary>
        /// <param name="self">The enumerable to average</param>
        /// <param name="selector">A function to extract a value from <c>self</c> as a double.</param>
        /// <typeparam name="T">Internal type of <c>self</c></typeparam>
        public static double AverageNoNaN<T>(this IEnumerable<T> self, Func<T, double> selector)
        {
            // Example: {1, NaN, 3} averages to 2. Infinities are not filtered out.
            var arr = self.Select(selector).Where(x => !double.IsNaN(x)).ToArray();

            // Average throws on an empty sequence, so an empty or all-NaN input returns NaN
            // instead.
            if (arr.Length == 0)
                return double.NaN;

            return arr.Average();
        }

        /// <summary>
        /// Check if 2 enumerables contain the same elements (even if they're out of order).
        /// </summary>
        /// <param name="self">First enumerable</param>
        /// <param name="list">Second enumerable</param>
        /// <typeparam name="T">Type parameter</typeparam>
        /// <returns>true if <c>self</c> and <c>list</c> contain the same elements</returns>
        public static bool ScrambledEquals<T>(this IEnumerable<T> self, IEnumerable<T> list)
        {
            // skip the ToArray copy if someone already passes us an array
            var first = self as T[] ?? self.ToArray();
            // Except compares distinct values, so only the lengths reflect duplicates. For
            // example, {1, 1, 2} and {1, 2, 2} compare as equal.
            var second = list as T[] ?? list.ToArray();
            return first.Length == second.Length
                && !second.Except(first).Any()
                && !first.Except(second).Any();
        }

        public static void DisposeItems<T>(this IEnumerable<T> self) where T : IDisposable
        {
            // If one Dispose call throws, the remaining items are not disposed.
            foreach (var item in self)
            {
                item.Dispose();
            }
        }

        public static void DisposeAndClearItems<T>(this ICollection<T> self) where T : IDisposable
        {
            // Clears only after every item has been disposed. If a Dispose call throws, the
            // collection is left as it was.
            self.DisposeItems();
            self.Clear();
        }
    }
}
