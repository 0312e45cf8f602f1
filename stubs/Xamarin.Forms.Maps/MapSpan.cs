// Stand-in for Xamarin.Forms.Maps.MapSpan and Distance: a map region, a centre and a radius.
namespace Xamarin.Forms.Maps
{
    /// <summary>
    /// Stores center and radius only; Xamarin.Forms.Maps also derives degree spans.
    /// </summary>
    public sealed class MapSpan
    {
        MapSpan(Position center, Distance radius)
        {
            Center = center;
            Radius = radius;
        }

        public Position Center { get; }

        public Distance Radius { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public readonly struct Distance
    {
        Distance(double meters) => Meters = meters;

        public double Meters { get; }

        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000);
    }
}
