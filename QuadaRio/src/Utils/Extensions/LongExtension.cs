/*
 * Formats a signed byte count as a base-1024 size with one decimal place.
 */
using System;

namespace QuadaRio.Utils.Extensions
{
    public static class LongExtension
    {
        public static string BytesToString(this long size)
        {
            string[] names = {"B", "KB", "MB", "GB", "TB", "PB", "EB"};
            if (size == 0)
                return "0 " + names[0];
            var value = Math.Abs(size);
            // The unit index is floor(log1024 |size|). For 1536 that index is 1, and 1536/1024
            // rounds to 1.5, giving "1.5 KB".
            var index = Convert.ToInt32(Math.Floor(Math.Log(value, 1024)));
            var normalized = Math.Round(value / Math.Pow(1024, index), 1);
            return $"{Math.Sign(size) * normalized} {names[index]}";
        }
    }
}
