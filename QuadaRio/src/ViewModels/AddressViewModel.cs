/*
 * Binds one address to its page: its values, stat and command menus, a graph of its main stat and
 * the file list. After navigation it fetches the address, loads seven days of the stats the page
 * plots, then refreshes every binding. The main stat key decides the graph: humidity joins only
 * beside temperature, and with no humidity points the main stat's seven days become the
 * background, which also widens the axis range. Files open in a dialog whose view model is
 * disposed once the dialog's task ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using QuadaRio.Model;
using QuadaRio.Model.Stats;
using QuadaRio.Plots.Graph;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Main;

namespace QuadaRio.ViewModels
{
    /// <summary>
    /// One address: its values, a 24 h / 7 day graph of its main stat, its stats (opened in the
    /// graph page), its commands, settings and files.
    /// </summary>
    [AssociatedView(typeof(Views.AddressView))]
    public class AddressViewModel : BaseViewModel<Address>
    {
        /// <summary>
        /// The first of these that the address offers is its main stat.
        /// </summary>
        private static readonly string[] MainStatKeys = { "extra_raw_temp", "extra_raw_mlt_rms_vel", "extra_raw_pressure", "extra_raw_voc" };
        /// <summary>
        /// Used only when the main stat is temperature; see HasExtraStat.
        /// </summary>
        private const string ExtraStatKey = "extra_raw_humid";
        /// <summary>
        /// Water and energy series are loaded with the same seven-day range as the graph stats.
        /// </summary>
        private const string WaterKey = "extra_raw_water";
        private const string EnergyKey = "extra_raw_energy";

        public Address Address => Model;

        public AsyncCommand ShowStatGraph { get; }
        public ICommand ExecuteCommand => Address.Commands.ExecuteCommand;
        public AsyncCommand ShowFiles { get; }

        public AddressViewModel(Context ctx, Address address) : base(ctx, address)
        {
            // A key that is not a string reaches AddStatGraph as null.
            ShowStatGraph = new AsyncCommand(key => GraphViewModel.Instance.AddStatGraph(Address, key as string));
            ShowFiles = new AsyncCommand(DoShowFiles);
        }

        /// <summary>
        /// Fetches the address, then the last seven days of the stats the page plots.
        /// </summary>
        public override async Task AfterNavigationAsync()
        {
            // Awaited first so that AvailableStats is current before the keys are filtered against
            // it.
            await Address.Update.ExecuteAsync();
            // Read once so that every series request starts at the same midnight.
            var from = SecondaryPlotFrom;
            // Keys the address does not offer are dropped, as is the null left when there is no
            // extra stat; e.g. an address offering only extra_raw_mlt_rms_vel and extra_raw_energy
            // requests just those two.
            var keys = new[] { MainStatKey, HasExtraStat ? ExtraStatKey : null, WaterKey, EnergyKey }
                .Where(key => key != null && Address.AvailableStats.ContainsKey(key));
            // The series load concurrently; if any request throws, the exception propagates and
            // the refresh below is skipped.
            await Task.WhenAll(keys.Select(key => Address.Stats.GetOrExpandSeries(key, from, DateTime.Now)));
            // A null name refreshes every binding, since any of them may depend on the new series.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// The stat menu is sorted by display name; the command menu keeps the order of
        /// AvailableCommands.
        /// </summary>
        public IEnumerable<AddressActionItem> StatOptions => Address.AvailableStats
            .Select(pair => new AddressActionItem(pair.Key, "\uF201", pair.Value))
            .OrderBy(item => item.DisplayName);

        public IEnumerable<AddressActionItem> CommandOptions => Address.AvailableCommands
            .Select(pair => new AddressActionItem(pair.Key, "\uF0E7", pair.Value));

        public bool LockIconVisible => Address.IsZone;

        /// <summary>
        /// The font family is null when the app resources lack the FASolid entry.
        /// </summary>
        public ImageSource LockIcon => !LockIconVisible ? null : new FontImageSource
        {
            // Closed lock while the area is armed (fully or home), open lock otherwise.
            Glyph = Address.HasStatus("area:enabled") || Address.HasStatus("area:enabled_home") ? "\uF023" : "\uF09C",
            FontFamily = Application.Current.Resources.TryGetValue("FASolid", out var font) ? (string)font : null,
            Color = Address.StatusTextColor,
        };

        /// <summary>
        /// MLT addresses show their own value entries; others show temperature, with ExtraValue
        /// taking precedence over humidity.
        /// </summary>
        public ValueEntry MainValueEntry => Address.IsMLT ? Address.Values.MLTZRMSVelocity : Address.Values.Temperature;
        public ValueEntry ExtraValueEntry => Address.IsMLT ? Address.Values.MLTZRMSAcceleration : Address.Values.ExtraValue ?? Address.Values.Humidity;
        public ValueEntry MLTPeakValueEntry => Address.IsMLT ? Address.Values.MLTZZeroToPeak : null;

        public bool ShowMainStat => MainValueEntry != null;
        public bool ShowTempChange => Address.TemperatureChangeShow;

        public bool ShowActivityTimeline => Address.ActivitySeries != null;
        public bool ShowSecondaryActivityTimeline => Address.SecondaryActivitySeries != null;
        public bool ShowAnyActivityTimeline => ShowActivityTimeline || ShowSecondaryActivityTimeline;

        public StatSeries WaterTotalSeries => Address.Stats[WaterKey];
        public bool ShowWaterUsage => WaterTotalSeries != null;
        public StatSeries EnergyTotalSeries => Address.Stats[EnergyKey];
        public bool ShowEnergyUsage => EnergyTotalSeries != null;

        #region Stat graph

        /// <summary>
        /// The first entry of MainStatKeys that the address offers; null when it offers none, which
        /// makes the main series and text null too.
        /// </summary>
        private string MainStatKey => MainStatKeys.FirstOrDefault(key => Address.AvailableStats.ContainsKey(key));
        /// <summary>
        /// Humidity only joins a temperature main stat.
        /// </summary>
        private bool HasExtraStat => MainStatKey == "extra_raw_temp" && Address.AvailableStats.ContainsKey(ExtraStatKey);

        public StatSeries MainStatSeries => MainStatKey == null ? null : Address.Stats[MainStatKey];
        public StatSeries ExtraStatSeries => HasExtraStat ? Address.Stats[ExtraStatKey] : null;

        public string MainStatText => MainStatKey == null ? null : Address.AvailableStats[MainStatKey];
        public string ExtraStatText => HasExtraStat ? Address.AvailableStats[ExtraStatKey] : null;

        /// <summary>
        /// False both for a missing series and for one with no points.
        /// </summary>
        public bool ShowBackgroundGraph => MainStatSeries?.AllPoints.Any() == true;
        public bool ShowExtraStat => ExtraStatSeries?.AllPoints.Any() == true;

        /// <summary>
        /// Without an extra stat, the main stat's last seven days fill the graph's background.
        /// </summary>
        public bool ShowSecondaryMainStat => ShowBackgroundGraph && !ShowExtraStat;

        /// <summary>
        /// A rolling 24 hours, while the secondary range covers whole days.
        /// </summary>
        public DateTime PlotFrom => DateTime.Now.AddHours(-24);
        public DateTime PlotTo => DateTime.Now;
        /// <summary>
        /// Seven calendar days: on a Wednesday at 15:00, from Thursday 00:00 of the previous week
        /// up to Thursday 00:00.
        /// </summary>
        public DateTime SecondaryPlotFrom => DateTime.Today.AddDays(-6);
        public DateTime SecondaryPlotTo => DateTime.Today.AddDays(1);

        /// <summary>
        /// The main axis spans the shown points with one unit to spare, e.g. 19.4..23.2 gives 18..25.
        /// </summary>
        public double? MainStatMinVal => ShownMainPoints.Any() ? Math.Floor(ShownMainPoints.Min(p => p.Value)) - 1 : (double?)null;
        /// <summary>
        /// Mirrors the minimum: Ceiling(23.2) + 1 gives 25.
        /// </summary>
        public double? MainStatMaxVal => ShownMainPoints.Any() ? Math.Ceiling(ShownMainPoints.Max(p => p.Value)) + 1 : (double?)null;

        private IEnumerable<DataPoint> ShownMainPoints
        {
            get
            {
                // The axis fits whatever is drawn: seven days when the background graph is shown,
                // otherwise the last 24 hours.
                var from = ShowSecondaryMainStat ? SecondaryPlotFrom : PlotFrom;
                // A missing series yields no points, so both axis bounds become null.
                return MainStatSeries?.AllPoints.Where(p => p.DT >= from) ?? Enumerable.Empty<DataPoint>();
            }
        }

        /// <summary>
        /// The extra stat is humidity, shown on a 0..100 % axis.
        /// </summary>
        public double SecondaryStatMaxVal => 100;
        /// <summary>
        /// With the 0..100 range this gives ticks at 0, 25, 50, 75 and 100.
        /// </summary>
        public double SecondaryStatInterval => 25;

        public bool ShowExtraStatInfo => ShowExtraStat;

        /// <summary>
        /// Lowest and highest of the last 24 h of both stats, e.g. "Temperature 19.4 – 23.2, Humidity 41 – 48".
        /// </summary>
        public string FormattedCombinedStat
        {
            get
            {
                // When ShowExtraStat holds, HasExtraStat does too, so both series and both texts
                // below are non-null.
                if (!ShowExtraStat)
                    return null;
                var main = MainStatSeries.TwentyFourHourStats;
                var extra = ExtraStatSeries.TwentyFourHourStats;
                // The main stat keeps one decimal and the extra stat none.
                return $"{MainStatText} {main.Min:F1} – {main.Max:F1}, {ExtraStatText} {extra.Min:F0} – {extra.Max:F0}";
            }
        }

        /// <summary>
        /// Lowest, mean and highest of the main stat over seven days.
        /// </summary>
        public string FormattedSecondaryMainStat
        {
            get
            {
                // ShowSecondaryMainStat implies a non-null main series with points.
                if (!ShowSecondaryMainStat)
                    return null;
                var stats = MainStatSeries.SevenDayStats;
                return $"{I18n.SevenDays}: {stats.Min:F1} / {stats.Mean:F1} / {stats.Max:F1}";
            }
        }

        #endregion

        private async Task DoShowFiles()
        {
            // The view model is disposed only after the dialog's task completes.
            using (var vm = new FileListViewModel(Ctx, Address))
            {
                await new FileListDialog { BindingContext = vm }.ShowDialogAsync();
            }
        }
    }
}
