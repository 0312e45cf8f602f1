/*
 * Builds in code the item template for the site address list. Each item is a vertical stack of
 * labels and rows whose text, colour, icon and visibility are bound to the item's binding context.
 * That context needs IsVisible, ShowStats and an Address, and most paths run from Address into its
 * Values. A tap hands the item's Address along as the command parameter, and ShowStats switches
 * the whole statistics block on or off.
 */
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels;
using QuadaRio.ViewModels.SiteVM;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;

namespace QuadaRio.Views.Site
{
    public partial class SiteAddressView : X2ContentPage, IDestructible
    {
        /// <summary>
        /// Each realised list item runs the factory lambda again, so every item gets its own fresh
        /// view tree whose bindings resolve against that item's context.
        /// </summary>
        private DataTemplate CreateAddressItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var root = new StackLayout();
                // Because visibility is bound, an item can be hidden through its own flag while it
                // stays in the source collection.
                root.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

                var tap = new TapGestureRecognizer();
                // The parameter is the nested Address object rather than the item wrapper, and the
                // template sets no Command on the recognizer.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, "Address");
                root.GestureRecognizers.Add(tap);

                var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
                nameLabel.SetBinding(Label.TextProperty, "Address.Name");
                root.Children.Add(nameLabel);

                var statusLabel = new Label();
                statusLabel.SetBinding(Label.TextProperty, "Address.CombinedStatusText.Localized");
                statusLabel.SetBinding(Label.TextColorProperty, "Address.StatusListTextColor");
                root.Children.Add(statusLabel);

                var timestampLabel = new Label();
                timestampLabel.SetBinding(Label.TextProperty, "Address.Values.TemperatureTimestamp");
                root.Children.Add(timestampLabel);

                var timeSincePollLabel = new Label();
                timeSincePollLabel.SetBinding(Label.TextProperty, "Address.Values.TimeSincePoll");
                root.Children.Add(timeSincePollLabel);

                // The separator, the header and the stats stack each bind ShowStats on their own,
                // so all three appear or disappear together when that one value changes.
                var statsSeparator = new BoxView { HeightRequest = 1 };
                statsSeparator.SetBinding(VisualElement.IsVisibleProperty, "ShowStats");
                root.Children.Add(statsSeparator);

                var statsHeader = new StackLayout { Orientation = StackOrientation.Horizontal };
                statsHeader.SetBinding(VisualElement.IsVisibleProperty, "ShowStats");
                root.Children.Add(statsHeader);

                var stats = new StackLayout();
                stats.SetBinding(VisualElement.IsVisibleProperty, "ShowStats");
                root.Children.Add(stats);

                // The plain temperature label below sits outside both toggled groups, so it shows
                // whenever ShowTemperature is true. The two groups after it depend on separate
                // flags, TemperatureChangeNotShow and TemperatureChangeShow, rather than one
                // negated value.
                var temperatureRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                temperatureRow.SetBinding(VisualElement.IsVisibleProperty, "Address.Values.ShowTemperature");
                stats.Children.Add(temperatureRow);

                var temperatureLabel = new Label();
                temperatureLabel.SetBinding(Label.TextProperty, "Address.Values.Temperature.StringValue");
                temperatureRow.Children.Add(temperatureLabel);

                var temperatureOnly = new StackLayout { Orientation = StackOrientation.Horizontal };
                temperatureOnly.SetBinding(VisualElement.IsVisibleProperty, "Address.TemperatureChangeNotShow");
                temperatureRow.Children.Add(temperatureOnly);

                var temperatureWithChange = new StackLayout { Orientation = StackOrientation.Horizontal };
                temperatureWithChange.SetBinding(VisualElement.IsVisibleProperty, "Address.TemperatureChangeShow");
                temperatureRow.Children.Add(temperatureWithChange);

                // This repeats the temperature value inside the change group, next to the change
                // text. When TemperatureChangeShow is true, the value therefore shows twice in the
                // row.
                var temperatureValueLabel = new Label();
                temperatureValueLabel.SetBinding(Label.TextProperty, "Address.Values.Temperature.StringValue");
                temperatureWithChange.Children.Add(temperatureValueLabel);

                var temperatureChangeLabel = new Label();
                temperatureChangeLabel.SetBinding(Label.TextProperty, "Address.Values.TemperatureChange.StringValue");
                temperatureWithChange.Children.Add(temperatureChangeLabel);

                // Humidity is gated by a flag on Address itself, while temperature and RMS use
                // flags on Address.Values.
                var humidityRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                humidityRow.SetBinding(VisualElement.IsVisibleProperty, "Address.HumidityFound");
                stats.Children.Add(humidityRow);

                var humidityLabel = new Label();
                humidityLabel.SetBinding(Label.TextProperty, "Address.Values.Humidity.StringValue");
                humidityRow.Children.Add(humidityLabel);

                // The velocity and acceleration rows both bind ShowRMS, so they are always shown
                // or hidden as a pair. Each row pairs an icon with a string taken from the same
                // value object.
                var velocityRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                velocityRow.SetBinding(VisualElement.IsVisibleProperty, "Address.Values.ShowRMS");
                stats.Children.Add(velocityRow);

                var velocityIcon = new Image();
                velocityIcon.SetBinding(Image.SourceProperty, "Address.Values.MLTRMSVelocityMerged.Icon");
                velocityRow.Children.Add(velocityIcon);

                var velocityLabel = new Label();
                velocityLabel.SetBinding(Label.TextProperty, "Address.Values.MLTRMSVelocityMerged.StringValue");
                velocityRow.Children.Add(velocityLabel);

                var accelerationRow = new StackLayout { Orientation = StackOrientation.Horizontal };
                accelerationRow.SetBinding(VisualElement.IsVisibleProperty, "Address.Values.ShowRMS");
                stats.Children.Add(accelerationRow);

                // The icon and the text both come from MLTZRMSAcceleration, which mirrors how the
                // velocity row reads from MLTRMSVelocityMerged.
                var accelerationIcon = new Image();
                accelerationIcon.SetBinding(Image.SourceProperty, "Address.Values.MLTZRMSAcceleration.Icon");
                accelerationRow.Children.Add(accelerationIcon);

                var accelerationLabel = new Label();
                accelerationLabel.SetBinding(Label.TextProperty, "Address.Values.MLTZRMSAcceleration.StringValue");
                accelerationRow.Children.Add(accelerationLabel);

                // StackGroupedListView places the template's content as a view, so the layout is
                // returned directly.
                return root;
            });
        }
    }
}
