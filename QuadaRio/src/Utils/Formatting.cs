/*
 * Chooses a pipe-separated template by count (zero, one or more) and formats it with the count as
 * {0}.
 */
using System.Linq;

namespace QuadaRio.Utils
{
    public static class Formatting
    {
        //Format "zero|one|many"
        public static string FormatZeroOneMany(this int value, string format, params object[] additionalArgs)
        {
            string[] formats = format.Split('|').Select(str => str.Trim()).ToArray();
            string zero = formats[0];
            // With "a|b", both one and many use "b"; a single part serves all three cases.
            string one = formats.Length > 1 ? formats[1] : formats[0];
            string many = formats[formats.Length - 1];

            // The count comes first, so extra arguments start at {1}.
            object[] args = new object[] {value}.Concat(additionalArgs).ToArray();
            return value switch
            {
                0 => string.Format(zero, args),
                1 => string.Format(one , args),
                _ => string.Format(many, args)
            };
        }
    }
}
