/*
 * Shows a titled list of config entries with an optional subtitle, and opens an edit page when an
 * entry is tapped. Title, Subtitle and ItemsSource are bindable, and ShowSubtitle and HasValues
 * are derived from them. A change to Subtitle or ItemsSource raises a change notice for its
 * derived flag so bindings on it refresh. A tap shows a busy popup and builds a view model for the
 * tapped entry. It then dismisses the popup and pushes the edit page modally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadaRio.ViewModels;
using QuadaRio.Model;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Views.Parts;

namespace QuadaRio.Views.Address
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfigEntryList : ContentView
    {
        public static readonly BindableProperty TitleProperty =
			BindableProperty.Create(nameof(Title), typeof(string), typeof(ConfigEntryList));

		public string Title
		{
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		public static readonly BindableProperty ItemsSourceProperty =
	        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(ConfigEntryList), propertyChanged: HandleItemsSourceChanged);

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public static readonly BindableProperty SubtitleProperty =
			BindableProperty.Create(nameof(Subtitle), typeof(string), typeof(ConfigEntryList), propertyChanged: HandleSubtitleChanged);

		public string Subtitle
		{
			get { return (string)GetValue(SubtitleProperty); }
			set { SetValue(SubtitleProperty, value); }
		}

		/// <summary>
		/// Not bindable itself; it refreshes only through HandleSubtitleChanged.
		/// </summary>
		public bool ShowSubtitle
		{
			get { return !string.IsNullOrEmpty(Subtitle); }
		}
		static void HandleSubtitleChanged(BindableObject obj, object oldValue, object newValue)
		{
			(obj as ConfigEntryList)?.OnPropertyChanged(nameof(ShowSubtitle));
		}
		public bool HasValues
		{
			// True only when at least one item is non-null; a null source, or one holding only
			// nulls, gives false.
			get { return ItemsSource?.Cast<object>()?.Any(v => v != null) == true; }
		}
		static void HandleItemsSourceChanged(BindableObject obj, object oldValue, object newValue)
		{
			(obj as ConfigEntryList)?.OnPropertyChanged(nameof(HasValues));
		}

		public ConfigEntryList()
		{
		InitializeComponent ();
		}

		private async void ConfigTapped(object sender, EventArgs e)
		{
			var popup = await IndicatorPage.Show("");

			// Null when the tapped element's binding context is not a ConfigEntry, and the null is
			// still passed to the view model.
			var entry = (sender as Element)?.BindingContext as ConfigEntry;

			var vm = new ConfigEntryViewModel(App.Current.Context);
			var page = new ConfigEditPage()
			{
				BindingContext = vm
			};

			vm.Entry = entry;

			await popup.Dismiss();
			await App.Current.Context.PushModalAsync(page, false);
		}
    }

}
