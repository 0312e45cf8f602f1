/*
 * Builds the site overview from the site's current state. It covers the alarm, fault and disabled
 * counts with their text rows and summaries, event summaries for today and the past seven days,
 * and per-address alarm and fault charts for the past 30 days. UpdateValues is the refresh path,
 * run at construction and on change signals. It calls GenerateTranslatedText for the counts and
 * localized texts, builds the charts from the history entries that method returns, and then raises
 * a change for all properties. A language change reruns only GenerateTranslatedText and raises
 * changes for the text properties, while commands open the coordinate and alarm-notification
 * editors and toggle the map panel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using Xamarin.Forms;
using QuadaRio.Model;
using Address = QuadaRio.Model.Address;
using QuadaRio.Controls.Effects;
using QuadaRio.ViewModels.Settings;
using Action = QuadaRio.Model.Action;
using Xamarin.CommunityToolkit.Helpers;

namespace QuadaRio.ViewModels.SiteVM
{
	/// <summary>
	/// One row of the alarm summary: a translated status name and how many status items share that
	/// key.
	/// </summary>
	public struct SummaryItem
	{
		public string Name { get; set; }

		public int Count { get; set; }
	}

	public class SiteOverviewViewModel : QuadaRio.ViewModels.Base.BaseViewModel<Model.Site>
	{
		public SiteViewModel Parent { get; }

	public Model.Site Site { get { return Model; } }

		public bool HasAlarms { get; private set; }

		public string OverviewInfoRow1 { get; private set; }
		public string OverviewInfoRow2 { get; private set; }
		public string OverviewInfoSummary { get; private set; }

		public string SensorCount { get; private set; }

		public string SiteStatus { get; private set; }

		public System.Collections.Generic.List<SummaryItem> AlarmSummaryItems
		{
			get
			{
				// Rebuilt on every read from the addresses' status items of the four listed types.
				// The items are grouped by key, and each group is named by translating
				// status_<key>, falling back to the first item's text. The rows are sorted by
				// name, so three items with the same key give one row with Count 3.
				return Site.Addresses.SelectMany(address => address.StatusItems)
					.Where(item => item.Type == StatusType.alarm ||
						item.Type == StatusType.fault ||
						item.Type == StatusType.prealarm ||
						item.Type == StatusType.disabled)
					.GroupBy(item => item.Key)
					.Select(group => new SummaryItem
					{
						Name = App.TranslateCode($"status_{ group.Key}", group.First().StatusText),
						Count = group.Count(),
					})
					.OrderBy(item => item.Name)
					.ToList();
			}
		}

		public string TodayEventsSummaryText { get; private set; }
		public string SevenDaysEventsSummaryText { get; private set; }

		public ChartItem[] AlarmChartItems { get; private set; }
		public ChartItem[] FaultChartItems { get; private set; }

		public bool ShowThirtyDayStatPanel { get; private set; }

		private bool _showMap = false;

		public string ToggleMapIcon
		{
			// Glyph for the map toggle button, picked by whether the map panel is open.
			get { return _showMap ? "\uf077" : "\uf078"; }
		}

		public Cursor MapFrameCursor
		{
			get { return _showMap ? Cursor.Pointer : Cursor.Default; }
		}

		public AsyncCommand SetSitePosition { get; }
		public ICommand ToggleMap { get; }

		public bool HasCoordinates
		{
			get
			{
				// A latitude or longitude of exactly zero counts as no coordinates, so ShowMap
				// stays false even after toggling.
				return Site.Coordinates.HasValue && Site.Coordinates.Value.Latitude != 0 &&
					Site.Coordinates.Value.Longitude != 0;
			}
		}

		public bool ShowMap
		{
			get { return HasCoordinates && _showMap; }
		}

		public bool ShowSiteSelectionError
		{
			get
			{
				// Shown only to a signed-in user with the tech staff or customer admin right; with
				// no user it is false.
				return !HasCoordinates &&
					(Ctx.User?.HasAnyRight(Right.TECH_STAFF, Right.CUSTOMER_ADMIN) ?? false);
			}
		}

		public AsyncCommand SetAlarmNotification { get; }

		private bool alarmsLoaded = true;

		public bool HasAlarmNotifications
		{
			// alarmsLoaded starts true and the first change signal clears it, so the notification
			// error cannot show before then; afterwards it depends on whether the site has
			// actions.
			get { return Site.Actions.Count > 0 || alarmsLoaded; }
		}

		public bool ShowAlarmNotificationError
		{
			get
			{
				return !HasAlarmNotifications &&
					(Ctx.User?.HasAnyRight(Right.TECH_STAFF, Right.CUSTOMER_ADMIN) ?? false);
			}
		}

		public SiteOverviewViewModel(SiteViewModel parent, Model.Site site) : base(parent.Ctx, site)
		{
			DisposeOnNavigation = false;

			Parent = parent;

			UpdateValues();

			SetSitePosition = new AsyncCommand(DoSelectCoordinates);
			ToggleMap = new Command(() =>
			{
				_showMap = !_showMap;
				OnPropertyChanged(nameof(ShowMap));
				OnPropertyChanged(nameof(ToggleMapIcon));
				OnPropertyChanged(nameof(MapFrameCursor));
				OnPropertyChanged();
			});

			SetAlarmNotification = new AsyncCommand(DoSelectAlarmNotification);

			// Only the texts depend on the language, so counts and charts are not rebuilt here.
			languageChanged = (_, _) =>
			{
				GenerateTranslatedText();
				OnPropertyChanged(nameof(OverviewInfoRow1));
				OnPropertyChanged(nameof(AlarmSummaryItems));
				OnPropertyChanged(nameof(OverviewInfoRow2));
				OnPropertyChanged(nameof(OverviewInfoSummary));
				OnPropertyChanged(nameof(TodayEventsSummaryText));
				OnPropertyChanged(nameof(SevenDaysEventsSummaryText));
			};
			Xamarin.CommunityToolkit.Helpers.LocalizationResourceManager.Current.PropertyChanged += languageChanged;
		}

		private readonly System.ComponentModel.PropertyChangedEventHandler languageChanged;

		public override void OnChangeSignaled(object source, string[] changes)
		{
			// Everything is recomputed on any signal, whichever names are in changes.
			UpdateValues();
			alarmsLoaded = false;
		}

		private async Task DoSelectCoordinates()
		{
			await Ctx.Push(new SelectCoordinatesViewModel(Ctx, Site));
			// The error banner is evaluated again once the coordinate page returns, since
			// coordinates may have been set there.
			OnPropertyChanged(nameof(ShowSiteSelectionError));
		}

		private async Task DoSelectAlarmNotification()
		{
			var actionList = new ActionListViewModel(Ctx, Ctx.ActiveSite);
			var detail = new AlarmActionViewModel(actionList, new Action(Ctx.ActiveSite));
			await Ctx.Push(new AlarmActionViewModel(detail.Parent, new Action(detail.Parent.Site)));
			OnPropertyChanged(nameof(ShowAlarmNotificationError));
		}

		public void UpdateValues()
		{
			var relevantEntries = GenerateTranslatedText();

			// Addresses with a negative Type are left out of the count.
			SensorCount = Site.Addresses.Count(address => address.Type >= 0).ToString();

			var thirtyDaysBack = System.DateTime.Today.AddDays(-30);
			// The window is compared by date, so entries from 30 days ago up to today are kept
			// whatever their time of day.
			var past30DaysEntries = relevantEntries.Where(entry => entry.DateTime.Date >= thirtyDaysBack).ToArray();

			// Entries whose raw status starts with alarm are grouped by the Address the site finds
			// for each entry's address id. They are then ordered by count, so the busiest address
			// comes first and its chart item navigates to that address.
			AlarmChartItems = past30DaysEntries
				.Where(entry => entry.RawStatus?.StartsWith("alarm") ?? false)
				.GroupBy(entry => Site.FindAddress(entry.Address))
				.Select(group => new ChartItem
				{
					Name = group.Key.Name,
					Value = group.Count(),
					NavigateTo = new Command(async () => await PushAddress(group.Key)),
				})
				.OrderByDescending(item => item.Value)
				.ToArray();

			// Built the same way as the alarm chart, but for statuses starting with fault.
			FaultChartItems = past30DaysEntries
				.Where(entry => entry.RawStatus?.StartsWith("fault") ?? false)
				.GroupBy(entry => Site.FindAddress(entry.Address))
				.Select(group => new ChartItem
				{
					Name = group.Key.Name,
					Value = group.Count(),
					NavigateTo = new Command(async () => await PushAddress(group.Key)),
				})
				.OrderByDescending(item => item.Value)
				.ToArray();

			ShowThirtyDayStatPanel = AlarmChartItems.Length + FaultChartItems.Length > 0;
			// A null property name tells bindings that every property may have changed.
			OnPropertyChanged(null);
		}

		private LogEntry[] GenerateTranslatedText()
		{
			int alarmCount = Site.Addresses.Sum(address => address.CountStatus(StatusType.alarm));
			int faultCount = Site.Addresses.Sum(address => address.CountStatus(StatusType.fault));
			int disabledCount = Site.Addresses.Sum(address => address.CountStatus(StatusType.disabled));

			SiteStatus = "Invalid";
			OnPropertyChanged(nameof(SiteStatus));
			// The status follows a priority order: any alarm gives Alarm even when faults or
			// disabled items also exist.
			if (alarmCount > 0)
				SiteStatus = "Alarm";
			else if (faultCount > 0)
				SiteStatus = "Fault";
			else if (disabledCount > 0)
				SiteStatus = "Disabled";
			else
				SiteStatus = "Ok";

			OnPropertyChanged(nameof(SiteStatus));

			HasAlarms = alarmCount + faultCount + disabledCount > 0;
			// With 2 alarms, 1 fault and 3 disabled, Row1 is the alarm text and Row2 the fault
			// text. The disabled text then appears only in the summary "alarms, fault, disabled".
			// With only faults and disabled items, Row1 is the fault text and Row2 the disabled
			// text.
			if (HasAlarms)
			{
				string summary = "";
				OverviewInfoRow1 = "";
				OverviewInfoRow2 = "";

				if (alarmCount > 0)
				{
					string alarmStr = Formatting.FormatZeroOneMany(alarmCount, I18n.AlarmCount);
					summary = alarmStr;
					OverviewInfoRow1 = alarmStr;
				}

				if (faultCount > 0)
				{
					if (summary.Length > 0)
						summary += ", ";

					string faultStr = Formatting.FormatZeroOneMany(faultCount, I18n.FaultCount);
					summary += faultStr;

					if (alarmCount == 0)
						OverviewInfoRow1 = faultStr;
					else
						OverviewInfoRow2 = faultStr;
				}

				if (disabledCount > 0)
				{
					if (summary.Length > 0)
						summary += ", ";

					string disabledStr = Formatting.FormatZeroOneMany(disabledCount, I18n.DisabledCount);
					summary += disabledStr;

					if (alarmCount == 0 && faultCount == 0)
						OverviewInfoRow1 = disabledStr;
					else if (OverviewInfoRow2.Length == 0)
						OverviewInfoRow2 = disabledStr;
				}

				OverviewInfoSummary = summary;
			}
			else
			{
				OverviewInfoRow1 = I18n.NoAlarmsOrFaults;
				OverviewInfoRow2 = "";
				OverviewInfoSummary = I18n.NoAlarmsOrFaults;
			}

			// With no history an empty array is used, so both event summaries read as no events.
			var entries = (Site?.History?.ToArray() ?? new LogEntry[0]);

			// Drops entries for addresses not in the site, as well as restore entries. The
			// remaining list is what UpdateValues charts.
			var relevantEntries = entries
				.Where(entry => Site.Addresses.Any(address => address.ID == entry.Address))
				.Where(entry => entry.Type != LogType.AlarmRestored && entry.Type != LogType.FaultRestored).ToArray();

			var today = relevantEntries.Where(entry => entry.DateTime.Date == System.DateTime.Today).ToArray();

			var sevenDaysBack = System.DateTime.Today.AddDays(-7);
			var pastSevenDays = relevantEntries.Where(entry => entry.DateTime.Date >= sevenDaysBack).ToArray();

			string SummarizeEvents(System.Collections.Generic.IEnumerable<LogEntry> entries)
			{
				// Groups by translated name, where the code is status_ plus the raw status with
				// colons turned into underscores and the raw status is the fallback. Each line
				// reads "name: count".
				var res = entries.Where(entry => !string.IsNullOrWhiteSpace(entry.RawStatus))
					.GroupBy(entry => App.TranslateCode($"status_{entry.RawStatus.Replace(':', '_')}", entry.RawStatus))
					.Select(group => $"{group.Key}: {group.Count()}")
					.ToArray();
				if (res.Length > 0)
				{
					return string.Join("\n", res);
				}
				else
				{
					return I18n.NoEvents;
				}
			}

			TodayEventsSummaryText = SummarizeEvents(today);
			SevenDaysEventsSummaryText = SummarizeEvents(pastSevenDays);

			return relevantEntries;
		}

		public override void Dispose()
		{
			// Unhooks the handler added in the constructor, so the shared resource manager stops
			// calling into this instance.
			Xamarin.CommunityToolkit.Helpers.LocalizationResourceManager.Current.PropertyChanged -= languageChanged;
			AlarmSummaryItems.Clear();
			AlarmChartItems = null;
			FaultChartItems = null;
			base.Dispose();
		}
	}
}
