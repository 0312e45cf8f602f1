/*
 * A bindable view for editing a list of trigger codes. Options supplies code and name pairs,
 * Current the saved codes, and Pending a caller-owned collection that receives the edits. When any
 * of those three properties changes, InitializeValues wraps each option in a FilterOption, fills
 * PendingTriggers and Pending from Current, and hides options that are already chosen from the
 * picker. AddTrigger and RemoveTrigger then keep PendingTriggers, Pending and each option's
 * ShowInPicker flag in step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Controls {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TriggerSelector : ContentView {
		public Command AddTrigger { get; }
		public Command RemoveTrigger { get; }

		public FilterOption[] FilterOptions { get; private set; }

		public FilterOption LookupFilter(string filter) {
			// Codes are matched by exact string equality, and the result is null when no option
			// has the code.
			return FilterOptions.FirstOrDefault(option => option.Filter == filter);
		}

		private static string LookupOptionTranslation(IEnumerable<(string, string)> options, string filter) {
			// When no option matches, FirstOrDefault yields the default tuple, so TranslateCode
			// receives a null Item2; TriggerSummary's fallbacks cover a null result.
			return App.TranslateCode(options.FirstOrDefault(option => option.Item1 == filter).Item2);
		}

		public static string TriggerSummary(IEnumerable<(string, string)> options, IEnumerable<string> triggers) {
			// Null and empty both give the localized None text. Otherwise the codes are joined
			// with ", ", each shown as its translation, or as the raw code when that translation
			// is null.
			if (triggers == null)
				return QuadaRio.Resources.I18n.None;
			else if (!triggers.Any())
				return QuadaRio.Resources.I18n.None;
			else
				return string.Join(", ", triggers.Select(s => LookupOptionTranslation(options, s) ?? s ?? "<error>"));
		}

		private IReadOnlyList<FilterOption> CurrentTriggers { get; set; }

		/// <summary>
		/// All three bindable properties share this callback. InitializeValues returns early until
		/// Options, Current and Pending are all set, so the order in which they are bound does not
		/// matter.
		/// </summary>
		private static void TriggersChanged(BindableObject obj, object oldValue, object newValue) => (obj as TriggerSelector)?.InitializeValues();

		public ObservableCollection<FilterOption> PendingTriggers { get; private set; } = new ObservableCollection<FilterOption>();

		public TriggerSelector() {
			// Parameters are cast with as, so a parameter that is not a FilterOption arrives as
			// null.
			AddTrigger = new Command(o => DoAddTrigger(o as FilterOption));
			RemoveTrigger = new Command(o => DoRemoveTrigger(o as FilterOption));
			InitializeComponent();
		}

		public string Title {
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		public static readonly BindableProperty TitleProperty = BindableProperty.Create(
			propertyName: "Title",
			returnType: typeof(string),
			declaringType: typeof(TriggerSelector),
			defaultValue: default(string),
			defaultBindingMode: BindingMode.OneWay
		);

		public double TitleSize {
			get { return (double)GetValue(TitleSizeProperty); }
			set { SetValue(TitleSizeProperty, value); }
		}

		public static readonly BindableProperty TitleSizeProperty =
			BindableProperty.Create(
				propertyName: "TitleSize",
				returnType: typeof(double),
				declaringType: typeof(TriggerSelector),
				defaultValue: (double)new FontSizeConverter().ConvertFromInvariantString("Medium"),
				defaultBindingMode: BindingMode.OneWay
			);

		public IEnumerable<(string filter, string name)> Options {
			get { return (IEnumerable<(string filter, string name)>)GetValue(OptionsProperty); }
			set { SetValue(OptionsProperty, value); }
		}

		public static readonly BindableProperty OptionsProperty =
			BindableProperty.Create(
				propertyName: "Options",
				returnType: typeof(IEnumerable<(string filter, string name)>),
				declaringType: typeof(TriggerSelector),
				defaultValue: default(IEnumerable<(string filter, string name)>),
				defaultBindingMode: BindingMode.OneWay,
				propertyChanged: TriggersChanged
			);

		public IEnumerable<string> Current {
			get { return (IEnumerable<string>)GetValue(CurrentProperty); }
			set { SetValue(CurrentProperty, value); }
		}

		public static readonly BindableProperty CurrentProperty =
			BindableProperty.Create(
				propertyName: "Current",
				returnType: typeof(IEnumerable<string>),
				declaringType: typeof(TriggerSelector),
				defaultValue: default(IEnumerable<string>),
				defaultBindingMode: BindingMode.OneWay,
				propertyChanged: TriggersChanged
			);

		public ObservableCollection<string> Pending {
			get { return (ObservableCollection<string>)GetValue(PendingProperty); }
			set { SetValue(PendingProperty, value); }
		}

		public static readonly BindableProperty PendingProperty =
			BindableProperty.Create(
				propertyName: "Pending",
				returnType: typeof(ObservableCollection<string>),
				declaringType: typeof(TriggerSelector),
				defaultValue: default(ObservableCollection<string>),
				defaultBindingMode: BindingMode.OneWay,
				propertyChanged: TriggersChanged
			);

		public void InitializeValues() {
			if (Options == null || Current == null || Pending == null)
				return;

			FilterOptions = Options.Select(tuple => new FilterOption(tuple.filter, tuple.name)).ToArray();
			// Codes with no matching option are left out of CurrentTriggers, but the loop below
			// still copies them into Pending.
			CurrentTriggers = Current.Select(LookupFilter).Where(trigger => trigger != null).ToArray();

			// Pending is cleared and refilled rather than replaced, so the collection the caller
			// bound keeps receiving the edits. It keeps codes that no option shows, so a save
			// does not drop them.
			Pending.Clear();
			// A new collection is created on each run, so views bound to PendingTriggers only see
			// the swap through the notification at the end of this method.
			PendingTriggers = new ObservableCollection<FilterOption>(CurrentTriggers);
			foreach (var filter in Current)
				Pending.Add(filter);
			foreach (var option in FilterOptions)
				option.ShowInPicker = !PendingTriggers.Contains(option);

			// A null property name reports every property as changed, which refreshes bindings to
			// FilterOptions and PendingTriggers together.
			OnPropertyChanged(null);
		}

		private void DoAddTrigger(FilterOption trigger) {
			// These three updates mirror DoRemoveTrigger and must change together, or the picker
			// and Pending drift apart.
			PendingTriggers.Add(trigger);
			Pending.Add(trigger.Filter);
			trigger.ShowInPicker = false;
		}

		private void DoRemoveTrigger(FilterOption trigger) {
			PendingTriggers.Remove(trigger);
			// Remove deletes only the first occurrence of the code.
			Pending.Remove(trigger.Filter);
			trigger.ShowInPicker = true;
		}
	}
}
