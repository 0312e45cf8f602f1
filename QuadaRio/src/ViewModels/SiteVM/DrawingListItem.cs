/*
 * Builds a list-row summary for one Drawing from every address beneath it. The constructor first
 * runs SetupCounts, which adds up alarm, fault and disabled statuses and counts the non-normal
 * statuses by key. It then runs SetupStats, which turns aggregate readings into DrawingStatItem
 * entries. Readings come only from addresses without HasComError set, while status counts use
 * every descendant address. Each aggregate returns null when no address supplies a value, and null
 * entries are left out, so the stat list holds only readings that exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Model;
using QuadaRio.Resources;

namespace QuadaRio.ViewModels.SiteVM
{
    public class DrawingListItem : BindableObject
    {
        public Drawing Drawing { get; }

        /// <summary>
        /// Holds a lazy query built in SetupCounts, which runs again over the addresses each time
        /// SiteInfoLine reads it.
        /// </summary>
        private IEnumerable<(string status, int count)> StatusCounts { get; set; }
        private int AlarmCount { get; set; }
        private int FaultCount { get; set; }
        private int DisabledCount { get; set; }

        public IReadOnlyCollection<DrawingStatItem> DrawingStatItems { get; set; }

        private IEnumerable<Address> ValidAddresses
            => Drawing.DescendantAddresses.Where(address => !address.HasComError);

        private string MaxTemp
        {
            get
            {
                // Skips addresses whose Temperature entry or its Value is null; an empty list
                // gives null, so SetupStats leaves this row out.
                var values = ValidAddresses.Where(address => address.Values.Temperature?.Value != null).Select(address => (float)address.Values.Temperature.Value).ToList();
                if (!values.Any()) return null;
                return $"{values.Max():F1} °C";
            }
        }

        private string AvgHumid
        {
            get
            {
                // Drops the last two characters before parsing an integer, so "45 %" gives 45; the
                // average keeps one decimal, e.g. 45 and 50 give "47.5 %".
                var values = ValidAddresses.Where(address => address.Values.Humidity?.StringValue != null).Select(address => int.Parse(address.Values.Humidity.StringValue.Substring(0, address.Values.Humidity.StringValue.Length - 2))).ToList();
                if (!values.Any()) return null;
                return $"{values.Average():F1} %";
            }
        }

        private string AvgVOC
        {
            get
            {
                // Drops the last four characters, so "120 ppb" gives 120, then averages the same
                // way as AvgHumid.
                var values = ValidAddresses.Where(address => address.Values.VOC?.StringValue != null).Select(address => int.Parse(address.Values.VOC.StringValue.Substring(0, address.Values.VOC.StringValue.Length - 4))).ToList();
                if (!values.Any()) return null;
                return $"{values.Average():F1} ppb";
            }
        }

        /// <summary>
        /// Shared by the MLT maxima: valueFunc picks the reading, oneFormat renders a single value
        /// and moreFormat also names the address that holds the maximum.
        /// </summary>
        private string GetMaxMLTValue(Func<Address, ValueEntry> valueFunc, Func<float, string> oneFormat, Func<float, string, string> moreFormat)
        {
            var values = ValidAddresses
                .Where(address => valueFunc(address)?.StringValue != null)
                .Select(address =>
                {
                    var s = valueFunc(address).StringValue;
                    // Drops the last five characters and parses with the invariant culture, so
                    // "1.25 mm/s" gives 1.25 whatever the device locale.
                    return (value: float.Parse(s.Substring(0, s.Length - 5), NumberStyles.Float, CultureInfo.InvariantCulture), name: address.Name);
                }).ToList();
            if (!values.Any()) return null;
            // Tuples compare by value first, so this picks the highest reading; the name only
            // matters when two values tie.
            var (maxVal, maxName) = values.Max();
            // With only one reading, the formatted text leaves out which address it came from.
            if (values.Count <= 1) return oneFormat(maxVal);
            return moreFormat(maxVal, maxName);
        }

        private string GetMaxMLTRMSVelocity(Func<Address, ValueEntry> valueFunc)
            => GetMaxMLTValue(valueFunc, maxVal => $"{maxVal:F2} mm/s", (maxVal, maxName) => $"{maxVal:F2} mm/s ({maxName})");

        private string GetMaxMLTMs2(Func<Address, ValueEntry> valueFunc)
            => GetMaxMLTValue(valueFunc, maxVal => $"{maxVal:F1} m/s²", (maxVal, maxName) => $"{maxVal:F1} m/s² ({maxName})");

        private string MaxMLTXRMSVelocity
            => GetMaxMLTRMSVelocity(address => address.Values.MLTXRMSVelocity);

        private string MaxMLTYRMSVelocity
            => GetMaxMLTRMSVelocity(address => address.Values.MLTYRMSVelocity);

        private string MaxMLTZRMSVelocity
            => GetMaxMLTRMSVelocity(address => address.Values.MLTZRMSVelocity);

        private string MaxMLTXRMSAcceleration
            => GetMaxMLTMs2(address => address.Values.MLTXRMSAcceleration);

        private string MaxMLTYRMSAcceleration
            => GetMaxMLTMs2(address => address.Values.MLTYRMSAcceleration);

        private string MaxMLTZRMSAcceleration
            => GetMaxMLTMs2(address => address.Values.MLTZRMSAcceleration);

        private string MaxMLTXZeroToPeak
            => GetMaxMLTMs2(address => address.Values.MLTXZeroToPeak);

        private string MaxMLTYZeroToPeak
            => GetMaxMLTMs2(address => address.Values.MLTYZeroToPeak);

        private string MaxMLTZZeroToPeak
            => GetMaxMLTMs2(address => address.Values.MLTZZeroToPeak);

        private string TotalPowerConsumption
        {
            get 
            {
                // Sums today's Delta and HourlyRate over the addresses that have energy stats, so
                // deltas of 1.2 and 3.4 give "4.6 kWh".
                var values = ValidAddresses.Where(address => address.Stats["extra_raw_energy"]?.TodayStats != null).Select(address => address.Stats["extra_raw_energy"].TodayStats).ToList();
                if (!values.Any()) return null;
                return $"{values.Sum(stats => stats.Delta):F1} kWh ({values.Sum(stats => stats.HourlyRate):F1} kWh/h)";
            }
        }

        private string TotalWaterConsumption
        {
            get
            {
                var values = ValidAddresses.Where(address => address.Stats["extra_raw_water"]?.TodayStats != null).Select(address => address.Stats["extra_raw_water"].TodayStats).ToList();
                if (!values.Any()) return null;
                // Litres are shown with no decimals, but the hourly rate keeps one.
                return $"{values.Sum(stats => stats.Delta):F0} L ({values.Sum(stats => stats.HourlyRate):F1} L/h)";
            }
        }

        public string SiteStatus
        {
            get
            {
                // Checks run from most to least severe, so a single alarm outweighs any number of
                // faults or disabled items.
                if (AlarmCount > 0)
                    return "Alarm";
                if (FaultCount > 0)
                    return "Fault";
                if (DisabledCount > 0)
                    return "Disabled";
                return "Ok";
            }
        }

        public string SiteInfoLine
        {
            get
            {
                var list = new List<string>();
                // Each status key becomes a translation code with the "status_" prefix, and the
                // entries are joined with commas.
                foreach (var (status, count) in StatusCounts)
                    list.Add($"{App.TranslateCode("status_" + status)}: {count}");
                return string.Join(", ", list);
            }
        }

        public bool HasStats => DrawingStatItems.Count > 0;

        /// <summary>
        /// Counts addresses whose Type is zero or more, whatever their HasComError state.
        /// </summary>
        public int SensorCount => Drawing.DescendantAddresses.Count(address => address.Type >= 0);

        public DrawingListItem(Drawing drawing)
        {
            Drawing = drawing;
            // Counts come first, then stats; the two steps share no state, and each reads Drawing
            // directly.
            SetupCounts();
            SetupStats();
        }

        private void SetupCounts()
        {
            // Leaves out statuses of type normal or of the enum's default value, then groups the
            // rest by Key, so the same key on two addresses adds up to one entry.
            StatusCounts = Drawing.DescendantAddresses.SelectMany(address => address.StatusItems.Where(item => item.Type != StatusType.normal && item.Type != default(StatusType))).GroupBy(item => item.Key).Select(items => (items.Key, items.Count()));
            foreach (var address in Drawing.DescendantAddresses)
            {
                // Uses every descendant address, including those with HasComError set, unlike the
                // readings in SetupStats.
                AlarmCount += address.CountStatus(StatusType.alarm);
                FaultCount += address.CountStatus(StatusType.fault);
                DisabledCount += address.CountStatus(StatusType.disabled);
            }
            OnPropertyChanged(nameof(SiteInfoLine));
            OnPropertyChanged(nameof(SiteStatus));
        }

        private void SetupStats()
        {
            // The builder collects only non-null stats, and the order of the AddItem calls below
            // sets the display order.
            var list = new System.Runtime.CompilerServices.ReadOnlyCollectionBuilder<DrawingStatItem>();

            AddItem(list, MaxMLTXRMSVelocity, string.Format(I18n.Highest, I18n.extra_mlt_x_rms_vel), "\uf625");
            AddItem(list, MaxMLTYRMSVelocity, string.Format(I18n.Highest, I18n.extra_mlt_y_rms_vel), "\uf625");
            AddItem(list, MaxMLTZRMSVelocity, string.Format(I18n.Highest, I18n.extra_mlt_z_rms_vel), "\uf625");
            AddItem(list, MaxMLTZRMSAcceleration, string.Format(I18n.Highest, I18n.extra_mlt_z_rms_acc), "\uf050");
            AddItem(list, MaxMLTZZeroToPeak, string.Format(I18n.Highest, I18n.extra_mlt_z_peak_acc), "\uf201");

            // Only temperature is a maximum labelled with the Highest format; humidity and VOC are
            // averages and keep their plain labels.
            AddItem(list, MaxTemp, string.Format(I18n.Highest, I18n.extra_raw_temp), "\uf2c9");
            AddItem(list, AvgHumid, I18n.extra_raw_humid, "\uf043");
            AddItem(list, AvgVOC, I18n.extra_raw_voc, "\uf75f");
            
            AddItem(list, TotalPowerConsumption, I18n.extra_raw_energy, "\uf0e7");
            AddItem(list, TotalWaterConsumption, I18n.extra_raw_water, "\ue005");

            // HasStats depends on this collection, so both are announced after it is set.
            DrawingStatItems = list.ToReadOnlyCollection();
            OnPropertyChanged(nameof(DrawingStatItems));
            OnPropertyChanged(nameof(HasStats));
        }

        /// <summary>
        /// Skips a stat whose value is null, which keeps absent readings out of the list.
        /// </summary>
        private static void AddItem(ICollection<DrawingStatItem> builder, string value, string text, string icon)
        {
            if (value != null)
                builder.Add(new DrawingStatItem { Name = text, Value = value, Icon = icon });
        }
    }
}
