/*
 * Builds the repeated row template for the header actions menu, where each item shows an icon and
 * display name above a divider line. Tapping a row hides every menu and runs the page's
 * ExecuteCommand, passing the item's Key.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Plots;
using System.ComponentModel;
using QuadaRio.ViewModels;
using QuadaRio.API;

namespace QuadaRio.Views
{
    public partial class AddressView : X2ContentPage
    {
        //***-----UI Functions-----***//
        private DataTemplate CreateHeaderActionsTemplate()
        {
            // The factory runs once per item, so each row gets its own gesture recognizer and
            // labels rather than sharing them.
            return new DataTemplate(() =>
            {
                TapGestureRecognizer optionTapGesture = new TapGestureRecognizer();
                // The Tapped handler closes the menus, while the bound command below performs the
                // chosen action.
                optionTapGesture.Tapped += HideAllMenus;
                // The item's BindingContext is the menu entry, so the command is reached through
                // the page element named "root"; its BindingContext supplies ExecuteCommand.
                optionTapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.ExecuteCommand", source: this.FindByName("root")));
                // This binding has no source, so Key is read from the row's own menu entry.
                optionTapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("Key"));

                Label iconLabel = new Label
                {
                    FontSize = 20,
                    WidthRequest = 25,
                    Margin = new Thickness(5, 0, 0, 0),
                    HorizontalTextAlignment = Xamarin.Forms.TextAlignment.Center,
                };
                iconLabel.SetBinding(Label.TextProperty, new Binding("Icon"));
                // Dynamic resources let the font and colour follow theme changes after the row is
                // created.
                iconLabel.SetDynamicResource(Label.FontFamilyProperty, "FASolid");
                iconLabel.SetDynamicResource(Label.TextColorProperty, "PrimaryTextAccent");

                Label nameLabel = new Label();
                nameLabel.SetDynamicResource(Label.FontSizeProperty, "LargeFontSize");
                nameLabel.SetBinding(Label.TextProperty, new Binding("DisplayName"));

                // The tap gesture sits on the whole horizontal row, so tapping the icon or the
                // name both trigger it.
                StackLayout OptionStackLayout = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                    Margin = new Thickness(0, 10),
                    GestureRecognizers =
                    {
                        optionTapGesture
                    },
                    Children =
                    {
                        iconLabel,
                        nameLabel
                    }
                };

                // Zero spacing keeps the divider directly under each row.
                return new StackLayout
                {
                    Spacing = 0,
                    Children =
                    {
                        OptionStackLayout,
                        new BoxView
                        {
                            StyleClass = new List<string> { "DividerLight" }
                        }
                    }
                };
            });
        }
    }
}
