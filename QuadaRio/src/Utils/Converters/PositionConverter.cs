/*
 * Reading parses both numbers with the invariant culture, so "52.1,4.3" reads the same under every
 * locale.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using QuadaRio.Utils.Extensions;
using Xamarin.Forms.Maps;

namespace QuadaRio.Utils.Converters
{
    /// <summary>
    /// Reads and writes a Position? as the cloud's "lat,lng" text; null, empty or malformed text
    /// reads as null.
    /// </summary>
    public class PositionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Position?) || objectType == typeof(Position);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Non-string tokens, such as a JSON null or a number, give null parts and end as null.
            var parts = (reader.Value as string)?.Split(',');
            // Exactly two parts are needed: "52.1,4.3" gives Position(52.1, 4.3), while "52.1" or
            // "1,2,3" gives null.
            if (parts?.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng))
            {
                return new Position(lat, lng);
            }
            return null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null Position? arrives as null rather than a Position and is written as JSON null.
            if (value is Position position)
                writer.WriteValue(position.FormatInvariant());
            else
                writer.WriteNull();
        }
    }
}
