/*
 * Sets up the address page: the constructor hides the navigation back button, and two static
 * factories return data templates that build a fresh row for each bound item. One row shows an
 * error text with a divider below it. The other shows a log entry with its date but not its
 * address.
 */
using Microsoft.AppCenter.Analytics;
using QuadaRio.Controls;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using QuadaRio.API;
using vm = QuadaRio.ViewModels;


namespace QuadaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressView : X2ContentPage
    {
        public AddressView()
        {
            // This takes effect when the page is shown inside a NavigationPage.
            NavigationPage.SetHasBackButton(this, false);
        }

        private static DataTemplate CreateErrorTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                // Fixed heights give an 18-unit text row above a 1-unit divider row.
                grid.RowDefinitions.Add(new RowDefinition { Height = 18 });
                grid.RowDefinitions.Add(new RowDefinition { Height = 1 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var label = new Label { FontAttributes = FontAttributes.Bold };
                Grid.SetColumn(label, 0);
                // The "." path binds the whole item, so the label shows the item itself as its
                // text.
                label.SetBinding(Label.TextProperty, ".");
                // Dynamic resources pick up theme changes made after the row is built.
                label.SetDynamicResource(Label.TextColorProperty, "ErrorBright");
                grid.Children.Add(label);

                var divider = new BoxView { HeightRequest = 1 };
                Grid.SetRow(divider, 1);
                Grid.SetColumnSpan(divider, 4);
                divider.SetDynamicResource(VisualElement.BackgroundColorProperty, "DividerColorLight");
                grid.Children.Add(divider);

                return grid;
            });
        }

        private static DataTemplate CreateLogEntryTemplate()
        {
            return new DataTemplate(() =>
            {
                var stack = new StackLayout();

                var entryView = new Parts.LogEntryView();
                entryView.SetBinding(Parts.LogEntryView.EntryProperty, ".");
                // These settings are fixed for every row; only Entry follows the bound item.
                entryView.SetValue(Parts.LogEntryView.EnableIndicatorProperty, false);
                entryView.SetValue(Parts.LogEntryView.ShowDateProperty, true);
                entryView.SetValue(Parts.LogEntryView.ShowAddressProperty, false);
                stack.Children.Add(entryView);

                var divider = new BoxView { StyleClass = new List<string> { "DividerLight" } };
                stack.Children.Add(divider);

                return stack;
            });
        }
    }
}
