/*
 * Computes climate summaries for a site's current drawing. The constructor and every change signal
 * call UpdateValues. It recomputes current means, histograms, five-item warmest and coldest lists,
 * seven-day hourly mean series and per-child-drawing averages, then raises a single property
 * change. Indoor addresses come from the parent's current drawing and outdoor ones from the site's
 * root drawing. Both sets leave out addresses excluded from analysis or with a communication
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuadaRio.Model;
using QuadaRio.Plots;
using QuadaRio.Services;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Site;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace QuadaRio.ViewModels.SiteVM
{
    public class SiteClimateViewModel : BaseViewModel<Site>
    {
        public SiteViewModel Parent { get; }

        public Site Site => Model;
        
        public SiteClimateViewModel(SiteViewModel parent, Site site) : base(parent.Ctx, site)
        {
            DisposeOnNavigation = false;
            Parent = parent;

            UpdateValues();
        }

        /// <summary>
        /// The list of changes is ignored: any signal triggers a full recomputation.
        /// </summary>
        public override void OnChangeSignaled(object source, string[] changes) => UpdateValues();


        /// <summary>
        /// Average over nullable doubles skips nulls and yields null when no address has a value,
        /// so these stay null for an empty or all-missing set.
        /// </summary>
        public double? MeanTemperature { get; private set; } = null;
        public double? MeanHumidity { get; private set; } = null;

        public double? MeanOutdoorTemperature { get; private set; } = null;
        public double? MeanOutdoorHumidity { get; private set; } = null;


        public class HistogramItem : HistogramChart.IValueItem
        {
            public double Value { get; set; }
            public int BinIndex { get; set; }

            public string Label { get; set; }
            public string ValueLabel { get; set; }
        }

        public HistogramItem[] TemperatureHistogramItems { get; private set; }
        public HistogramItem[] HumidityHistogramItems { get; private set; }

        public ChartItem[] WarmestItems { get; private set; }
        public ChartItem[] ColdestItems { get; private set; }

        public string ClimateInfo1
        {
            get
            {
                if(MeanTemperature == null)
                    return null;

                // F1 rounds to one decimal, e.g. 21.46 becomes "21.5°C".
                return $"{MeanTemperature.Value:F1}°C";
            }
        }
        public string ClimateInfo2
        {
            get
            {
                if (MeanHumidity == null)
                    return null;

                // F0 rounds to a whole number, e.g. 45.6 becomes "46%".
                return $"{MeanHumidity.Value:F0}%";
            }
        }




        /// <summary>
        /// Midnight six days ago; together with the end at midnight tomorrow, the window covers
        /// seven whole calendar days including today.
        /// </summary>
        public DateTime SevenDaysStart => DateTime.Today.AddDays(-6);
        public DateTime SevenDaysEnd => DateTime.Today.AddDays(1); // set time to 00:00:00 to force it to the beginning of the day
        public QuadaRio.Model.Stats.DataPoint[] SevenDaysMeanTemperature { get; private set; }
        public QuadaRio.Model.Stats.DataPoint[] SevenDaysMeanHumidity { get; private set; }

        public QuadaRio.Model.Stats.DataPoint[] SevenDaysMeanOutdoorTemperature { get; private set; }
        public QuadaRio.Model.Stats.DataPoint[] SevenDaysMeanOutdoorHumidity { get; private set; }

        /// <summary>
        /// The setters are empty, so each flag is always derived from whether its series is null
        /// and assignments have no effect.
        /// </summary>
        public bool Has7DMeanTemperature { get => SevenDaysMeanTemperature != null; set { } }
        public bool Has7DMeanHumidity { get => SevenDaysMeanHumidity != null; set { } }
        public bool Has7DMeanOutdoorTemperature { get => SevenDaysMeanOutdoorTemperature != null; set { } }
        public bool Has7DMeanOutdoorHumidity { get => SevenDaysMeanOutdoorHumidity != null; set { } }
        public bool Has7DMeanData => Has7DMeanTemperature || Has7DMeanHumidity || Has7DMeanOutdoorTemperature || Has7DMeanOutdoorHumidity;

        public class ClimateDataPoint : ClimateDrawingChart.IChildData
        {
            public string Name { get; set; }
            public double Temperature { get; set; }
            public double Humidity { get; set; }
            public DateTime DT { get; set; }
        }

        public ClimateDataPoint[] ChildAverages { get; set; }
        public ClimateDataPoint[] Child7DAverages { get; set; }

        /// <summary>
        /// A flat line spanning the seven-day window at the set point, e.g. a set point of 21 gives
        /// (start, 21) and (end, 21). Null when the site has no set point.
        /// </summary>
        public QuadaRio.Model.Stats.DataPoint[] SetPointLineData
        {
            get
            {
                if(!Site.TempSetPoint.HasValue)
                    return null;

                return new QuadaRio.Model.Stats.DataPoint[] {
                    new QuadaRio.Model.Stats.DataPoint(SevenDaysStart, Site.TempSetPoint.GetValueOrDefault()),
                    new QuadaRio.Model.Stats.DataPoint(SevenDaysEnd, Site.TempSetPoint.GetValueOrDefault())
                };
            }
        }

        public void UpdateValues()
        {
            UpdateClimateInfo();
            UpdateClimateWeekInfo();
            UpdateChildAverages();

            // A null property name tells listeners that every property may have changed, so one
            // call refreshes all bindings after the three updates.
            OnPropertyChanged(null);
        }

        IEnumerable<Address> GetRelevantIndoorAddresses()
        {
            // ignore external addresses
            return Parent.CurrentDrawing.DescendantAddresses.Where(addr => !addr.IsOutside && !addr.IsExcludedFromAnalysis && !addr.HasComError);
        }
        /// <summary>
        /// Outdoor addresses are taken from the root drawing, so outdoor sensors anywhere in the
        /// site count even when the current drawing is a sub-drawing.
        /// </summary>
        IEnumerable<Address> GetRelevantOutdoorAddresses()
        {
            return Parent.Site.RootDrawing.DescendantAddresses.Where(addr => addr.IsOutside && !addr.IsExcludedFromAnalysis && !addr.HasComError);
        }

        void UpdateClimateInfo()
        {
            // The combined set feeds the histograms and the warmest and coldest lists; the
            // indoor-only and outdoor-only sets feed the means.
            var indoorAndOutdoor = GetRelevantIndoorAddresses().Concat(GetRelevantOutdoorAddresses());
            var indoorOnly = GetRelevantIndoorAddresses();
            var outdoorOnly = GetRelevantOutdoorAddresses(); 

            var temps = indoorOnly.Select(AddressValues.ExtractNumericTemperature);
            var humidities = indoorOnly.Select(AddressValues.ExtractNumericHumidity);

            var outTemps = outdoorOnly.Select(AddressValues.ExtractNumericTemperature);
            var outHumidities = outdoorOnly.Select(AddressValues.ExtractNumericHumidity);

            MeanTemperature = temps.Average();
            MeanHumidity = humidities.Average();

            MeanOutdoorTemperature = outTemps.Average();
            MeanOutdoorHumidity = outHumidities.Average();

            var temperatures = new List<HistogramItem>();
            var humidity = new List<HistogramItem>();
            // Each address adds at most one temperature item and one humidity item, and only for
            // values that are present; BinIndex keeps its default.
            foreach (var address in indoorAndOutdoor)
            {
                var temp = AddressValues.ExtractNumericTemperature(address);
                if (temp != null)
                {
                    temperatures.Add(new HistogramItem() {
                        Value = temp.Value,
                        Label = address.Name,
                        ValueLabel = $"{temp:F1}°C"
                    });
                }

                var humid = AddressValues.ExtractNumericHumidity(address);
                if (humid != null)
                {
                    humidity.Add(new HistogramItem()
                    {
                        Value = humid.Value,
                        Label = address.Name,
                        ValueLabel = $"{humid:F0}%"
                    });
                }
            }

            TemperatureHistogramItems = temperatures.ToArray();
            HumidityHistogramItems = humidity.ToArray();

            // Pairs each address with its temperature, drops missing ones, sorts descending and
            // keeps up to five, so fewer than five addresses give a shorter list. Values are
            // narrowed to float.
            WarmestItems = indoorAndOutdoor.Select(addr => (addr,AddressValues.ExtractNumericTemperature(addr))).Where(pair => pair.Item2 != null).OrderByDescending(pair => pair.Item2.Value).Take(5).Select(pair => new ChartItem()
            {
                Name = pair.addr.Name,
                Value = (float)pair.Item2.Value
            }).ToArray();
            ColdestItems = indoorAndOutdoor.Select(addr => (addr,AddressValues.ExtractNumericTemperature(addr))).Where(pair => pair.Item2 != null).OrderBy(pair => pair.Item2.Value).Take(5).Select(pair => new ChartItem()
            {
                Name = pair.addr.Name,
                Value = (float)pair.Item2.Value
            }).ToArray();
        }

        /// <summary>
        /// Hourly times from midnight six days ago up to now, plus now itself. E.g. at 14:30 this
        /// gives 144 + 15 = 159 hourly points ending at 14:00, then 14:30, for 160 in total; when
        /// now falls exactly on the hour, that time appears twice.
        /// </summary>
        List<DateTime> Get7DSampleTimes()
        {
            var today = DateTime.Today;
            var sevenDays = today.AddDays(-6); // sample 7 days starting at today - 6
            var end = DateTime.Now;

            var dates = new List<DateTime>();
            for (var dt = sevenDays; dt <= end; dt = dt.AddHours(1))
                dates.Add(dt);
            dates.Add(end); // also include the very recent data point

            return dates;
        }
        void UpdateClimateWeekInfo()
        {
            var addresses = GetRelevantIndoorAddresses();

            var outdoorAddresses = GetRelevantOutdoorAddresses();

            var sample_times = Get7DSampleTimes();
             
            // Returns null in three cases: no relevant addresses, none of them has a stats series
            // under the key, or every sampled mean is NaN. Otherwise it returns one mean per
            // sample time across the series, each interpolated at that time.
            Model.Stats.DataPoint[] compute_mean_points(bool outside, string key)
            {
                var relevantAddresses = outside ? outdoorAddresses : addresses;
                if (!relevantAddresses.Any())
                    return null;

                // The stats lookup can give null for an address without that series; those
                // addresses drop out of the average.
                var statSeries = relevantAddresses.Select(addr => addr.Stats[key]).Where(s => s != null);
                if (!statSeries.Any())
                    return null;

                var points = sample_times.Select(dt => new Model.Stats.DataPoint(dt, statSeries.AverageNoNaN(s => s.InterpolateValue(dt))));
                if (points.All(pt => double.IsNaN(pt.Value)))
                    return null;

                return points.ToArray();
            }

            // Indoor and outdoor series use the same stats keys and differ only in which address
            // set is sampled.
            SevenDaysMeanTemperature = compute_mean_points(false, "extra_raw_temp");
            SevenDaysMeanHumidity = compute_mean_points(false, "extra_raw_humid");

            SevenDaysMeanOutdoorTemperature = compute_mean_points(true, "extra_raw_temp");
            SevenDaysMeanOutdoorHumidity = compute_mean_points(true, "extra_raw_humid");
        }

        /// <summary>
        /// Builds one snapshot per direct child drawing of the current drawing, plus one entry per
        /// sample time for each child. Only communication errors are filtered here, so outdoor and
        /// analysis-excluded addresses inside a child are still counted.
        /// </summary>
        void UpdateChildAverages()
        {
            var sample_times = Get7DSampleTimes();

            List<ClimateDataPoint> childAverages = new List<ClimateDataPoint>();
            List<ClimateDataPoint> child7DAverages = new List<ClimateDataPoint>();

            foreach(var child_drawing in Parent.CurrentDrawing.Children)
            {
                var addresses = child_drawing.DescendantAddresses.Where(address => !address.HasComError);
                // A child without any address left after filtering gets no snapshot and no series.
                if (!addresses.Any())
                    continue;

                // A missing average becomes NaN rather than null, and the snapshot's DT keeps its
                // default.
                childAverages.Add(new ClimateDataPoint()
                {
                    Name = child_drawing.Name,
                    Temperature = addresses.Select(AddressValues.ExtractNumericTemperature).Average() ?? double.NaN,
                    Humidity = addresses.Select(AddressValues.ExtractNumericHumidity).Average() ?? double.NaN,
                });

                var temp_series = addresses.Select(addr => addr.Stats["extra_raw_temp"]).Where(s => s != null);
                var rh_series = addresses.Select(addr => addr.Stats["extra_raw_humid"]).Where(s => s != null);
                // Unlike the site-wide series, a child's series is kept even when every value is
                // NaN or it has no stats series at all.
                var entries = sample_times.Select(dt => new ClimateDataPoint() {
                    Name = child_drawing.Name,
                    DT = dt,
                    Temperature = temp_series.AverageNoNaN(s => s.InterpolateValue(dt)),
                    Humidity = rh_series.AverageNoNaN(s => s.InterpolateValue(dt)),
                });
                // All children share one flat array, ordered child by child; e.g. 3 children and
                // 160 sample times give 480 entries.
                child7DAverages.AddRange(entries);
            }
            
            ChildAverages = childAverages.ToArray();
            Child7DAverages = child7DAverages.ToArray();
        }
    }
}
