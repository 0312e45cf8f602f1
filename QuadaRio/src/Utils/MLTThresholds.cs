/*
 * Holds threshold settings for three axes and builds them from a 66-character hex string made of
 * three 22-character blocks in X, Y, Z order. Parse checks the text and cuts it into one block per
 * axis. ParseAxis turns each block into three BitVector32 level sets. ToConfigString writes the
 * axes back in the same X, Y, Z order, and ApplyBuffer changes every axis in place.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuadaRio.Utils
{
    public class MLTThresholds
    {
        public MLTAxisThreshold X { get; }
        public MLTAxisThreshold Y { get; }
        public MLTAxisThreshold Z { get; }

        public MLTThresholds()
        {
            X = new MLTAxisThreshold();
            Y = new MLTAxisThreshold();
            Z = new MLTAxisThreshold();
        }

        /// <summary>
        /// This constructor is private, so callers go through Parse, the default constructor or the
        /// copy constructor. The given axis objects are stored as they are, not copied.
        /// </summary>
        MLTThresholds(MLTAxisThreshold x, MLTAxisThreshold y, MLTAxisThreshold z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Builds a new axis object from each of the other instance's axes, so the copy does not
        /// share axis objects with the original.
        /// </summary>
        public MLTThresholds(MLTThresholds other) : this(
            new MLTAxisThreshold(other.X),
            new MLTAxisThreshold(other.Y),
            new MLTAxisThreshold(other.Z)
        )
        {
        }

        /// <summary>
        /// These static accessors can be passed as delegates to pick one axis from an instance.
        /// </summary>
        public static MLTAxisThreshold GetX(MLTThresholds data) => data.X;
        public static MLTAxisThreshold GetY(MLTThresholds data) => data.Y;
        public static MLTAxisThreshold GetZ(MLTThresholds data) => data.Z;

        /// <summary>
        /// Changes this instance and returns it, which allows chaining such as
        /// Parse(s).ApplyBuffer().
        /// </summary>
        public MLTThresholds ApplyBuffer()
        {
            X.ApplyBuffer();
            Y.ApplyBuffer();
            Z.ApplyBuffer();
            return this;
        }

        /// <summary>
        /// Each axis is 22 hex characters: 6 for RMS velocity, then 8 for RMS acceleration, then 8
        /// for zero-to-peak acceleration. Only the velocity levels are built with the true flag.
        /// </summary>
        static MLTAxisThreshold ParseAxis(string input)
        {
            // Offsets 0, 6 and 14 together cover the 22 characters. A shorter block would throw
            // ArgumentOutOfRangeException.
            var rmsVelocityHex = input.Substring(0, 6);
            var rmsAccelerationHex = input.Substring(6, 8);
            var zeroPeakHex = input.Substring(14, 8);

            // this is not a typo! the bits don't start at the start of the number because they're
            // technically out of range for int, but this causes it to start at the end instead
            var rmsVelocity = new BitVector32(int.Parse(rmsVelocityHex, NumberStyles.HexNumber));
            var rmsAcceleration = new BitVector32(int.Parse(rmsAccelerationHex, NumberStyles.HexNumber));
            var zeroPeak = new BitVector32(int.Parse(zeroPeakHex, NumberStyles.HexNumber));

            return new MLTAxisThreshold(
                new MLTThresholdLevels(rmsVelocity, true),
                new MLTThresholdLevels(rmsAcceleration, false),
                new MLTThresholdLevels(zeroPeak, false));
        }

        public static MLTThresholds Parse(string input)
        {
            // 66 is three axes of 22 hex characters each.
            if (input.Length != 66)
            {
                throw new ArgumentException("input wasn't of the correct length");
            }

            // The pattern is not anchored, but because the length is already fixed at 66, a match
            // means every character is hex.
            if (!Regex.IsMatch(input, "[0-9A-Fa-f]{66}"))
            {
                throw new ArgumentException("input a hex string");
            }

            var xHex = input.Substring(0, 22);
            var yHex = input.Substring(22, 22);
            var zHex = input.Substring(44, 22);

            return new MLTThresholds(
                ParseAxis(xHex),
                ParseAxis(yHex),
                ParseAxis(zHex)
            );
        }

        public string ToConfigString()
        {
            var buf = new StringBuilder();
            buf.Append(X.ToConfigString());
            buf.Append(Y.ToConfigString());
            buf.Append(Z.ToConfigString());
            return buf.ToString();
        }
    }
}
