/*
 * Converts setting values between three forms: the server form read and written by ConfigEntry,
 * the internal form it stores, and a display string. Kinds cover enums parsed by name, enums whose
 * names carry a prefix the server omits, numbers scaled by a factor, "lat,lng" positions,
 * threshold objects and three packed trigger levels. IEnumConfig adds the list of choices, ordered
 * by OrderBy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Microsoft.AppCenter.Crashes;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace QuadaRio.Model
{
    public interface IConfigKind
    {
        object ServerToInternal(object value);

        string InternalToDisplay(object value);

        object InternalToServer(object value);

    }

    public interface IEnumConfig : IConfigKind
    {
        object[] Values { get; }
    }

    public interface IEnumStringConfig : IEnumConfig
    {
        string Prefix { get; }
    }

    public class EnumConfig<T> : IEnumConfig
        where T : Enum
    {
        public T Default { get; set; }

        public virtual object ServerToInternal(object value)
        {
            try
            {
                // Enum.Parse accepts either a member name or a numeric string; a null value or an
                // unknown name throws and falls back to Default, which is the zero value of T
                // unless a subclass sets it.
                return Enum.Parse(typeof(T), value.ToString());
            }
            catch (Exception)
            {
                return this.Default;
            }
        }

        public virtual string InternalToDisplay(object value)
        {
            return App.TranslateCode(value.ToString(), value.ToString());
        }

        public virtual object InternalToServer(object value)
        {
            // The boxed enum is unboxed to int, so the server receives the numeric value rather
            // than the name.
            return (int) value;
        }

        public object[] Values
        { get { return ((T[])Enum.GetValues(typeof(T))).OrderBy(OrderBy).Cast<object>().ToArray(); } }

        public Func<T, object> OrderBy { get; set; } = (T val) => val;
    }

    public class EnumStringConfig<T> : EnumConfig<T>, IEnumStringConfig
        where T : Enum
    {
        public string Prefix { get; }

        public EnumStringConfig(string prefix)
        {
            Prefix = prefix;
        }

        public override object ServerToInternal(object value)
        {
            // The prefix is put back before parsing, e.g. prefix "p_" and server "x" parse "p_x";
            // unlike the base class, an unknown name throws instead of returning Default.
            return Enum.Parse(typeof(T), $"{Prefix}{value}");
        }

        public override object InternalToServer(object value)
        {
            // Every occurrence of the prefix is removed, not only a leading one.
            return value.ToString().Replace(Prefix, "");
        }
    }

    public class EnumSyncTime : EnumConfig<SyncHour>
    {

        public EnumSyncTime()
        {
            this.Default = SyncHour.sync_hour_off;
        }

        public override string InternalToDisplay(object value)
        {
            if (value is SyncHour)
            {
                SyncHour hour = (SyncHour)value;
                // Values 0 to 23 are hours; anything higher shows as the off text.
                if ((int)hour <= 23)
                {
                    // The date only carries the hour so it can be formatted with the culture's
                    // short time pattern, e.g. 14 shows as "2:00 PM" in en-US.
                    var date_time = new System.DateTime(2023, 1, 1, (int)hour, 0, 0);
                    return date_time.ToString("t", CultureInfo.CurrentCulture);
                }
                else
                {
                    return Resources.I18n.sync_hour_off;
                }
            }
            else
                return base.InternalToDisplay(value);
        }
    }

    public class StringConfig : IConfigKind
    {
        public Keyboard Keyboard { get; set; } = Keyboard.Default;

        public object ServerToInternal(object value)
        {
            return value.ToString();
        }

        public string InternalToDisplay(object value)
        {
            return value.ToString();
        }

        public object InternalToServer(object value)
        {
            return value;
        }
    }

    public class LatLngConfig : IConfigKind
    {
        public object ServerToInternal(object value)
        {
            var parts = value.ToString().Split(',');
            // Invariant culture means a dot decimal separator; anything without exactly two
            // comma-separated parts becomes a default Position of 0,0.
            return parts.Length != 2 ? new Position() : new Position(System.Convert.ToDouble(parts[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(parts[1], CultureInfo.InvariantCulture));
        }

        public object InternalToServer(object value)
        {
			var position = (Position)value;
			// A zero in either coordinate counts as no position and is sent as an empty string, so
			// a default Position round-trips to empty.
			if ( (position.Latitude == 0) || (position.Longitude == 0) )
			{
				return "";
			}

            return position.FormatInvariant();
        }

		public string InternalToDisplay(object value)
		{
			var position = (Position)value;
			if ((position.Latitude == 0) || (position.Longitude == 0))
			{
				return "";
			}

			return position.ToDisplay();
		}

    }

    public class MLTThresholdsConfig : IConfigKind
    {
        public object ServerToInternal(object value)
        {
            try
            {
                // Non-string values and parse failures both fall back to a new MLTThresholds; only
                // parse failures are logged.
                if (value is string s)
                {
                    return Utils.MLTThresholds.Parse(s);
                }
            }
            catch (Exception ex)
            {
                X2Log.TrackError(ex);
            }

            return new Utils.MLTThresholds();
        }

        public object InternalToServer(object value)
        {
            if( value is Utils.MLTThresholds t )
            {
                return t.ToConfigString();
            }

            // Values that are not thresholds are sent as a fixed string of zeros.
            return new string('0', 66);
        }

        public string InternalToDisplay(object value)
        {
            return I18n.MLTThresholdsValueDisplay;
        }
    }

    public class MLTTriggerConfig : IConfigKind
    {
        readonly BitVector32.Section vel;
        readonly BitVector32.Section acc;
        readonly BitVector32.Section peak;

        readonly string[] _levels = {
            I18n.Off,
            I18n.MLTTriggersPrewarnWarnAlarm,
            I18n.MLTTriggersWarnAlarm,
            I18n.MLTTriggersAlarm,
        };

        public MLTTriggerConfig()
        {
            // Each section has a maximum of 3, so it spans two bits; chained sections give vel
            // bits 0-1, acc bits 2-3 and peak bits 4-5.
            vel = BitVector32.CreateSection(3);
            acc = BitVector32.CreateSection(3, vel);
            peak = BitVector32.CreateSection(3, acc);
        }

        public object ServerToInternal(object value)
        {
            try
            {
                if (value is string s)
                {
                    // The server sends the packed levels as a decimal integer string; a non-string
                    // or unparsable value yields all levels 0.
                    return new BitVector32(int.Parse(s));
                }
            }
            catch (Exception ex)
            {
                X2Log.TrackError(ex, new Dictionary<string, string> { ["value"] = $"{value}" });
            }

            return new BitVector32();
        }

        public object InternalToServer(object value)
        {
            if (!(value is BitVector32 bits))
                return "0";

            return $"{bits.Data}";
        }

        public string InternalToDisplay(object value)
        {
            if (!(value is BitVector32 bits))
                return "";

            return ToDisplay(bits);
        }

        string ToDisplay(BitVector32 bits)
        {
            // Each section value from 0 to 3 indexes _levels, e.g. Data 27 (binary 011011) gives
            // vel 3, acc 2 and peak 1.
            return string.Format(I18n.MLTTriggersSummary, _levels[bits[vel]], _levels[bits[acc]], _levels[bits[peak]]);
        }
    }

    public class NumericConfig : IConfigKind
    {
        public string StringFormat { get; set; } = "{0:F0}";
        public double Min { get; set; } = -1e6;
        public double Max { get; set; } = 1e6;
        public double Factor { get; set; } = 1;
        public bool Integer { get; set; } = true;
        public int Decimals { get; set; } = 1;

        public object ServerToInternal(object value)
        {
            // Dividing by Factor turns the server number into the displayed unit, e.g. Factor 10
            // turns 235 into 23.5; InternalToServer multiplies it back.
            return System.Convert.ToDouble(value, CultureInfo.InvariantCulture) / Factor;
        }

        public string InternalToDisplay(object value)
        {
            // With the default "{0:F0}", 23.5 is shown rounded to a whole number.
            return string.Format(StringFormat, value);
        }

        public object InternalToServer(object value)
        {
            // The value must be a boxed double, which ServerToInternal always produces.
            return ((double)value) * Factor;
        }
    }

    public class TemperatureConfig : NumericConfig
    {
        public TemperatureConfig()
        {
            // Only the format and range change; Factor stays 1, so server values are used
            // unscaled.
            StringFormat = "{0:F0} °C";
            Min = -20;
            Max = 100;
        }
    }

    public class PercentConfig : NumericConfig
    {
        public PercentConfig()
        {
            StringFormat = "{0:F0} %";
            Min = 0;
            Max = 100;
        }
    }

    /// <summary>
    /// The values come from DisableEnable, and Default is left at its zero value, which is what
    /// unparsable server values fall back to.
    /// </summary>
    public class BoolConfig : EnumConfig<DisableEnable>
    {
        public BoolConfig()
        {
        }
    }

}
