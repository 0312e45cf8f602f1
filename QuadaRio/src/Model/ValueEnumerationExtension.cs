/*
 * Keeps only non-null entries whose StringValue has visible text, lazily dropping null, empty and
 * whitespace-only values.
 */
using System.Linq;
using QuadaRio.Resources;

namespace QuadaRio.Model
{
  internal static class ValueEnumerationExtension
  {
    public static System.Collections.Generic.IEnumerable<ValueEntry> Filter(
        this System.Collections.Generic.IEnumerable<ValueEntry> self) =>
        self.Where(ve => ve != null && !string.IsNullOrWhiteSpace(ve.StringValue));
  }
}
