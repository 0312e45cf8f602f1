/*
 * Builds the address detail screen in code as one vertical stack inside a scroll view, with every
 * label, chart and command bound by string path to the page's binding context. Each section's
 * visibility is driven by its own Show or Visible flag on that context, and a few sub-views are
 * re-pointed at child objects such as the value entries. Nothing here assigns data directly, so
 * the content depends entirely on the context the page supplies.
 */
using Syncfusion.SfChart.XForms;
using QuadaRio.Model;
using QuadaRio.Model.Stats;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels;
using QuadaRio.Views.Parts;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views
{
	public partial class AddressView : X2ContentPage
	{
		/// <summary>
		/// The returned ScrollView lets the long stack scroll. Children without their own
		/// BindingContext binding inherit the page's context, so each path below resolves against
		/// it.
		/// </summary>
		private View CreateAddressLayout ()
		{
			var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
			nameLabel.SetBinding (Label.TextProperty, "Address.Name");

			var statusLabel = new Label ();
			// Text and colour are two separate bindings on the same label, so either can update
			// without the other.
			statusLabel.SetBinding (Label.TextProperty, "Address.CombinedStatusText.Localized");
			statusLabel.SetBinding (Label.TextColorProperty, "Address.StatusTextColor");

			var lockIcon = new Image ();
			lockIcon.SetBinding (Image.SourceProperty, "LockIcon");
			lockIcon.SetBinding (IsVisibleProperty, "LockIconVisible");

			var smokeSilencedLabel = new Label ();
			smokeSilencedLabel.SetBinding (Label.TextProperty, "Address.SmokeSilencedText.Localized");
			smokeSilencedLabel.SetBinding (IsVisibleProperty, "Address.IsSmokeSilenced");

			// The ContentView's BindingContext is rebound to MainValueEntry, so the inner
			// ValueEntryView's own bindings resolve against that entry. The same pattern reuses
			// ValueEntryView for ExtraValueEntry and MLTPeakValueEntry.
			var mainValue = new ContentView { Content = new ValueEntryView () };
			mainValue.SetBinding (BindingContextProperty, "MainValueEntry");

			var temperatureChangeLabel = new Label ();
			temperatureChangeLabel.SetBinding (Label.TextProperty, "Address.Values.TemperatureChange.StringValue");
			temperatureChangeLabel.SetBinding (IsVisibleProperty, "ShowTempChange");

			var extraValue = new ContentView { Content = new ValueEntryView () };
			extraValue.SetBinding (BindingContextProperty, "ExtraValueEntry");

			var mltPeakValue = new ContentView { Content = new ValueEntryView () };
			mltPeakValue.SetBinding (BindingContextProperty, "MLTPeakValueEntry");

			var mainStat = new StackLayout ();
			mainStat.Children.Add (mainValue);
			mainStat.Children.Add (temperatureChangeLabel);
			mainStat.Children.Add (extraValue);
			mainStat.Children.Add (mltPeakValue);
			// Hiding mainStat hides all four children whatever their own flags are. For example,
			// the temperature change appears only when both ShowMainStat and ShowTempChange are
			// true.
			mainStat.SetBinding (IsVisibleProperty, "ShowMainStat");

			var timeSincePollLabel = new Label ();
			timeSincePollLabel.SetBinding (Label.TextProperty, "Address.Values.TimeSincePoll");

			var secondaryMainStatLabel = new Label ();
			secondaryMainStatLabel.SetBinding (IsVisibleProperty, "ShowSecondaryMainStat");
			secondaryMainStatLabel.SetBinding (Label.TextProperty, "FormattedSecondaryMainStat");

			var extraStatInfoLabel = new Label ();
			extraStatInfoLabel.SetBinding (IsVisibleProperty, "ShowExtraStatInfo");
			extraStatInfoLabel.SetBinding (Label.TextProperty, "FormattedCombinedStat");

			var backgroundGraph = new ContentView ();
			// The "." path binds the container to the same context it would otherwise inherit.
			backgroundGraph.SetBinding (BindingContextProperty, ".");
			backgroundGraph.SetBinding (IsVisibleProperty, "ShowBackgroundGraph");

			var updateIndicator = new ActivityIndicator ();
			updateIndicator.SetBinding (ActivityIndicator.IsRunningProperty, "Address.Update.IsExecuting");

			// The delta format rounds to whole litres, so 12.6 shows as "13 L". The rate keeps one
			// decimal, so 1.24 shows as "1.2 L/h".
			var waterUsage = new ContentView { Content = new WeekUsageDisplay { Title = I18n.Water, DeltaStringFormat = "{0:F0} L", RateStringFormat = "{0:F1} L/h" } };
			waterUsage.SetBinding (IsVisibleProperty, "ShowWaterUsage");
			// Series is bound on the WeekUsageDisplay itself, while visibility is bound on its
			// wrapper. The display keeps the page context because the wrapper's context is not
			// rebound.
			waterUsage.Content.SetBinding (WeekUsageDisplay.SeriesProperty, "WaterTotalSeries");

			var energyUsage = new ContentView { Content = new WeekUsageDisplay { Title = I18n.Energy, DeltaStringFormat = "{0:F1} kWh", RateStringFormat = "{0:F1} kWh/h" } };
			energyUsage.SetBinding (IsVisibleProperty, "ShowEnergyUsage");
			energyUsage.Content.SetBinding (WeekUsageDisplay.SeriesProperty, "EnergyTotalSeries");

			var activityHeader = new BoxView ();
			// The header box and activityLayout share ShowAnyActivityTimeline, so the header
			// appears only together with the timelines block.
			activityHeader.SetBinding (IsVisibleProperty, "ShowAnyActivityTimeline");

			var activityLayout = new StackLayout ();
			activityLayout.SetBinding (IsVisibleProperty, "ShowAnyActivityTimeline");

			var activityTimeline = new StackLayout ();
			// This flag is nested inside activityLayout, so the primary timeline needs both
			// ShowAnyActivityTimeline and ShowActivityTimeline.
			activityTimeline.SetBinding (IsVisibleProperty, "ShowActivityTimeline");
			var activityNameLabel = new Label ();
			activityNameLabel.SetBinding (Label.TextProperty, "Address.ActivitySeries.Name");
			var activityEntries = new Plots.ActivityChart ();
			// Bars come straight from the series' Entries. An empty collection draws nothing, but
			// the name label still appears.
			activityEntries.SetBinding (Plots.ActivityChart.ItemsSourceProperty, "Address.ActivitySeries.Entries");
			activityTimeline.Children.Add (activityNameLabel);
			activityTimeline.Children.Add (activityEntries);

			// Mirrors the primary timeline but reads SecondaryActivitySeries. It is gated the same
			// way by ShowAnyActivityTimeline plus its own flag.
			var secondaryActivityTimeline = new StackLayout ();
			secondaryActivityTimeline.SetBinding (IsVisibleProperty, "ShowSecondaryActivityTimeline");
			var secondaryActivityNameLabel = new Label ();
			secondaryActivityNameLabel.SetBinding (Label.TextProperty, "Address.SecondaryActivitySeries.Name");
			var secondaryActivityEntries = new Plots.ActivityChart ();
			secondaryActivityEntries.SetBinding (Plots.ActivityChart.ItemsSourceProperty, "Address.SecondaryActivitySeries.Entries");
			secondaryActivityTimeline.Children.Add (secondaryActivityNameLabel);
			secondaryActivityTimeline.Children.Add (secondaryActivityEntries);

			activityLayout.Children.Add (activityTimeline);
			activityLayout.Children.Add (secondaryActivityTimeline);

			var executeButton = new Button ();
			// Xamarin.Forms enables or disables the button from the bound command's CanExecute.
			executeButton.SetBinding (Button.CommandProperty, "Address.Commands.ExecuteCommand");

			// The order of Children.Add is the on-screen order from top to bottom, so reordering
			// these lines moves whole sections.
			var layout = new StackLayout ();
			layout.Children.Add (nameLabel);
			layout.Children.Add (statusLabel);
			layout.Children.Add (lockIcon);
			layout.Children.Add (smokeSilencedLabel);
			layout.Children.Add (mainStat);
			layout.Children.Add (timeSincePollLabel);
			layout.Children.Add (secondaryMainStatLabel);
			layout.Children.Add (extraStatInfoLabel);
			layout.Children.Add (backgroundGraph);
			layout.Children.Add (updateIndicator);
			layout.Children.Add (waterUsage);
			layout.Children.Add (energyUsage);
			layout.Children.Add (activityHeader);
			layout.Children.Add (activityLayout);
			layout.Children.Add (executeButton);

			return new ScrollView { Content = layout };
		}
	}
}
