// Stand-in for Xamarin.Essentials.Geocoding (Android build): instead of the platform geocoder,
// an address is looked up by the town names it contains, in the place list shipped beside it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// A null address is read as empty and gives an empty list, whereas Xamarin.Essentials throws
    /// ArgumentNullException for a null address.
    /// </summary>
    public static class Geocoding
    {
        static readonly Lazy<List<(string[] Names, double Lat, double Lng)>> places =
            new Lazy<List<(string[], double, double)>>(LoadPlaces);

        // Every place named in the address, the one named last (the town, usually) first.
        public static Task<IEnumerable<Location>> GetLocationsAsync(string address)
        {
            var found = new List<(int At, Location Location)>();
            foreach (var place in places.Value)
            {
                var at = place.Names.Select(n => LastWholeWord(address ?? "", n)).Max();
                if (at >= 0)
                    found.Add((at, new Location(place.Lat, place.Lng)));
            }
            return Task.FromResult<IEnumerable<Location>>(found.OrderByDescending(f => f.At).Select(f => f.Location).ToList());
        }

        static int LastWholeWord(string text, string word)
        {
            for (int i = text.LastIndexOf(word, StringComparison.OrdinalIgnoreCase); i >= 0;
                 i = i == 0 ? -1 : text.LastIndexOf(word, i + word.Length - 2, StringComparison.OrdinalIgnoreCase))
            {
                int end = i + word.Length;
                if ((i == 0 || !char.IsLetter(text[i - 1])) && (end == text.Length || !char.IsLetter(text[end])))
                    return i;
            }
            return -1;
        }

        static List<(string[], double, double)> LoadPlaces()
        {
            var list = new List<(string[], double, double)>();
            using (var stream = typeof(Geocoding).Assembly.GetManifestResourceStream("Xamarin.Essentials.places.csv"))
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var f = line.Split(';');
                    if (line.StartsWith("#") || f.Length != 3)
                        continue;
                    list.Add((f[0].Split('|'), double.Parse(f[1], CultureInfo.InvariantCulture),
                        double.Parse(f[2], CultureInfo.InvariantCulture)));
                }
            }
            return list;
        }
    }
}
