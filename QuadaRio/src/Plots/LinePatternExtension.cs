/*
 * Maps each LinePattern to stroke dash lengths, given as alternating dash and gap values.
 */
using System;

namespace QuadaRio.Plots
{
    public static class LinePatternExtension
    {
        public static double[] GetStrokeDashArray(this LinePattern self)
        {
            switch (self)
            {
                case LinePattern.Solid:
                    // An empty array means no dashing, that is, a continuous line.
                    return Array.Empty<double>();
                case LinePattern.LongDash:
                    return new double[] { 25, 5 };
                case LinePattern.ShortDash:
                    return new double[] { 10, 3 };
                case LinePattern.Dot:
                    return new double[] { 2, 3 };
                case LinePattern.DashDot:
                    return new double[] { 20, 3, 2, 3 };
                default:
                    // Any LinePattern value not listed above yields null.
                    return null;
            }
        }
    }
}
