/*
 * Limits a value to [min, max] for int, float, double and decimal; if min exceeds max the result
 * is max, because Math.Min is applied last.
 */
using System;

namespace QuadaRio.Utils
{
    public static class MathUtils
    {
        public static int Clamp(int a, int min, int max)
        {
            return Math.Min(max, Math.Max(a, min));
        }

        public static float Clamp(float a, float min, float max)
        {
            return Math.Min(max, Math.Max(a, min));
        }

        public static double Clamp(double a, double min, double max)
        {
            return Math.Min(max, Math.Max(a, min));
        }

        public static decimal Clamp(decimal a, decimal min, decimal max)
        {
            return Math.Min(max, Math.Max(a, min));
        }
    }
}
