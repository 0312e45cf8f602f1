// Stand-in for Xamarin.Essentials.Geolocation (Android build). The device's position is the one
// in QUADARIO_LOCATION ("lat,lng"); without it the device has no fix and the answer is null.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync() => Task.FromResult(CurrentFix());

        /// <summary>
        /// The request's accuracy and timeout are ignored and no location permission is checked,
        /// whereas Xamarin.Essentials waits up to the timeout and throws PermissionException when
        /// LocationWhenInUse is not granted.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken)
        {
            cancelToken.ThrowIfCancellationRequested();
            return Task.FromResult(CurrentFix());
        }

        static Location CurrentFix()
        {
            var parts = Environment.GetEnvironmentVariable("QUADARIO_LOCATION")?.Split(',');
            if (parts?.Length == 2
                && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
                return new Location(lat, lng);
            return null;
        }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public override string ToString() =>
            FormattableString.Invariant($"Latitude: {Latitude}, Longitude: {Longitude}");
    }

    public enum GeolocationAccuracy
    {
        Medium
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }

        public TimeSpan Timeout { get; set; }
    }
}
