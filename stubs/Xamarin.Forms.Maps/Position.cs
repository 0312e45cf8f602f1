// Stand-in for Xamarin.Forms.Maps.Position: a point on the map in degrees.
using System;

namespace Xamarin.Forms.Maps
{
    public readonly struct Position : IEquatable<Position>
    {
        /// <summary>
        /// Coordinates are kept as given, whereas Xamarin.Forms.Maps clamps latitude to ±90 and
        /// wraps longitude into ±180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public bool Equals(Position other) => Latitude.Equals(other.Latitude) && Longitude.Equals(other.Longitude);

        public override bool Equals(object obj) => obj is Position other && Equals(other);

        public override int GetHashCode() => (Latitude, Longitude).GetHashCode();

        public override string ToString() => FormattableString.Invariant($"{Latitude}, {Longitude}");

        public static bool operator ==(Position left, Position right) => left.Equals(right);

        public static bool operator !=(Position left, Position right) => !left.Equals(right);
    }
}
