/*
 * Shows one page of a site's history log grouped by day, and filters the visible entries by search
 * text and by a service-entry switch. Page changes, history change signals and language changes
 * each start UpdateItems. UpdateItems takes the page from the site's loaded History when that
 * holds the whole page, and otherwise asks the cloud for it. It builds the day groups on a worker
 * thread and publishes them on the main thread. SearchText and HideServiceEntries changes do not
 * reload anything; they only rerun UpdateVisibility, which sets IsVisible on the items already
 * grouped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using QuadaRio.API;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using Xamarin.Forms;
using ZXing.Mobile;
using Math = System.Math;

namespace QuadaRio.ViewModels.SiteVM
{
	[AssociatedView(typeof(Views.Site.SiteHistoryView))]
	public class SiteHistoryList : QuadaRio.ViewModels.Base.BaseViewModel<Model.Site>
	{
		/// <summary>
		/// Page size used both for slicing local history and for cloud requests, and the divisor in
		/// MaxPage.
		/// </summary>
		public const int ItemsPerPage = 100;

		// Counts UpdateItems calls, which like their results run on the main thread; only the
		// newest call's result is shown.
		private int updateVersion;

		public Model.Site Site { get { return Model; } }

		public System.Collections.Generic.IReadOnlyList<StringLogEntryGrouping> GroupedHistory { get; private set; }

		public static readonly BindableProperty SearchTextProperty =
			BindableProperty.Create(nameof(SearchText), typeof(string), typeof(SiteHistoryList), null,
				propertyChanged: SearchTextChanged);

		public static readonly BindableProperty HideServiceEntriesProperty =
			BindableProperty.Create(nameof(HideServiceEntries), typeof(bool), typeof(SiteHistoryList), true,
				propertyChanged: HideServiceEntriesChanged);

		public static readonly BindableProperty PageProperty =
			BindableProperty.Create(nameof(Page), typeof(int), typeof(SiteHistoryList), 1,
				propertyChanged: PageChanged);

		public string SearchText
		{
			get { return (string)GetValue(SearchTextProperty); }
			set { SetValue(SearchTextProperty, value); }
		}

		public bool HideServiceEntries
		{
			get { return (bool)GetValue(HideServiceEntriesProperty); }
			set { SetValue(HideServiceEntriesProperty, value); }
		}

		public ImageSource FilterIcon
		{
			get
			{
				// The plain icon shows while service entries are hidden, which is the default; the
				// active icon shows once they are shown.
				return (ImageSource)App.Current.Resources[HideServiceEntries ? "FilterIcon" : "FilterIconActive"];
			}
		}

		public ICommand ToggleFilter
		{
			// Each read makes a new Command; flipping the property goes through
			// HideServiceEntriesChanged.
			get { return new Command(() => { HideServiceEntries = !HideServiceEntries; }); }
		}

		public int Page
		{
			get { return (int)GetValue(PageProperty); }
			set { SetValue(PageProperty, value); }
		}

		public int MaxPage
		{
			// A HistoryCountEstimate of 250 gives ceil(2.5) = 3 pages; an estimate of 0 gives 0.
			get { return (int)Math.Ceiling(Site.HistoryCountEstimate / (double)ItemsPerPage); }
		}

		public SiteHistoryList(Context ctx, Model.Site site) : base(ctx, site)
		{
			DisposeOnNavigation = false;

			UpdateItems().FireAndForget();
			// Day group titles are formatted in the current UI culture, so a language change
			// rebuilds them; Dispose removes this handler.
			Xamarin.CommunityToolkit.Helpers.LocalizationResourceManager.Current.PropertyChanged += LanguageChanged;
		}

		private void LanguageChanged(object _, System.ComponentModel.PropertyChangedEventArgs __) => UpdateItems().FireAndForget();

		public override void Dispose()
		{
			Xamarin.CommunityToolkit.Helpers.LocalizationResourceManager.Current.PropertyChanged -= LanguageChanged;
			base.Dispose();
		}

		public override void OnChangeSignaled(object source, string[] changes)
		{
			base.OnChangeSignaled(source, changes);

			// A null entry in changes counts as a change to everything, so it also triggers a
			// reload.
			if (changes.Contains(null) || changes.Contains(nameof(Site.History)))
			{
				UpdateItems().FireAndForget();
			}
		}

		private static void SearchTextChanged(BindableObject obj, object old_value, object new_value)
		{
			((SiteHistoryList)obj).UpdateVisibility();
		}

		private static void HideServiceEntriesChanged(BindableObject obj, object old_value, object new_value)
		{
			var history_list = (SiteHistoryList)obj;
			history_list.UpdateVisibility();
			// FilterIcon is computed from HideServiceEntries, so its binding must be told to read
			// it again.
			history_list.OnPropertyChanged(nameof(FilterIcon));
		}

		private static void PageChanged(BindableObject obj, object old_value, object new_value)
		{
			((SiteHistoryList)obj).UpdateItems().FireAndForget();
		}

		private async Task UpdateItems()
		{
			int version = ++updateVersion;
			// Page is 1-based, so page 3 starts at index 200.
			int start = ItemsPerPage * (Page - 1);

			System.Collections.Generic.IEnumerable<LogEntry> entries;

			// Local history is used only when it covers the whole page; with 150 loaded entries,
			// page 1 (0..99) is local and page 2 (100..199) comes from the cloud.
			if (start + ItemsPerPage <= Site.History.Count)
			{
				entries = Site.History.Skip(start);
			}
			else
			{
				var range = await Site.Cloud.GetSiteHistory(Site.ID, ItemsPerPage, start);
				entries = range.Item1;
			}

			// Building and grouping the items runs off the main thread; only publishing goes back
			// to it.
			await Task.Run(() =>
			{
				// Take caps the local slice at one page, and the groups keep the order in which
				// their first entries arrive.
				var new_history = entries.Take(ItemsPerPage)
					.Select(entry => new HistoryItem(entry))
					.GroupBy(item =>
					{
						var date = item.Entry.DateTime;
						// Today and yesterday get fixed words, and older days get a date in the
						// current UI culture.
						if (date.Date == System.DateTime.Today)
							return I18n.Today;
						else if (date.Date == System.DateTime.Today.AddDays(-1))
							return I18n.Yesterday;
						else
							return date.ToString("ddd d MMM yyyy", Xamarin.CommunityToolkit.Helpers.LocalizationResourceManager.Current.CurrentCulture);
					})
					.Select(group => new StringLogEntryGrouping(group))
					.ToArray();
				// The main-thread task is not awaited, so UpdateItems can complete before
				// GroupedHistory has been set.
				Device.InvokeOnMainThreadAsync(() =>
				{
					if (version != updateVersion)
						return;
					GroupedHistory = new_history;
					OnPropertyChanged(nameof(GroupedHistory));
					// New items come without the current filters applied, so the filters are
					// applied to them again here.
					UpdateVisibility();
				});
			});
		}

		void UpdateVisibility()
		{
			var perf = PerformanceCounter.Start();

			// The search text is trimmed and lowercased once here, before each item is matched
			// against it.
			string searchText = SearchText?.Trim().ToLowerInvariant();
			bool hasSearchtext = !string.IsNullOrWhiteSpace(searchText);

			// Before the first load GroupedHistory is null, so nothing is touched.
			System.Collections.Generic.IEnumerable<HistoryItem> items = GroupedHistory?.SelectMany(g => g) ?? Enumerable.Empty<HistoryItem>();
			foreach (HistoryItem item in items)
			{
				// The service filter wins over the search, so a hidden service entry stays hidden
				// even when it matches.
				if (HideServiceEntries && item.IsServiceEntry)
					item.IsVisible = false;
				else if (hasSearchtext && !item.MatchesText(searchText))
					item.IsVisible = false;
				else
					item.IsVisible = true;
			}

			PerformanceCounter.Stop(perf, "History visibility update");
		}

		public ICommand EntryTapped
		{
			get
			{
				return new Command(async (param) =>
				{
					await DoEntryTapped(param as HistoryItem);
				});
			}
		}

		private async Task DoEntryTapped(HistoryItem param)
		{
			// A null parameter or an entry without an address does nothing, and so does an address
			// the site cannot find.
			if (!(param?.Entry?.HasAddress ?? false))
				return;

			Address addr = Site.FindAddress(param.Entry.Address);
			if (addr == null)
				return;

			await PushAddress(addr);
		}
	}
}
