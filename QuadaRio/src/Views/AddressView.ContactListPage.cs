using QuadaRio.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressView : X2ContentPage
    {
        /// <summary>
        /// The confirm button's parameter is an anonymous object filled once here, so it holds the
        /// Title and ContactList values from construction time and later changes to either are not
        /// seen by the command.
        /// </summary>
        public AddressView()
        {
            // This runs before the buttons are built, so the XAML is loaded before the style
            // lookups and view model commands are read.
            this.InitializeComponent();

            // Adding navigation action buttons for context actions.
            View okButton = new X2Button()
            {
                Text = Globalization.Text.AddressViewAddressContactList,

                Style = GetResource<Style>("AddressActionButtonStyle"),

                // Adding Button binding for Title and ContactsList properties
                // to add user selected contact's name and file path.
                CommandParameter = new
                {
                    this.Title,
                    this.ContactList
                },
                Command = ViewModel.AddRemoveContactCommand
            };

            // Adding cancel button.
            View cancelButton = new X2Button()
            {
                // Cancel button text.
                Text = Globalization.Text.AddressViewCancelEdit,

                Style = GetResource<Style>("AddressActionButtonStyle"),

                // Bind the ViewModel page navigation commend.
                Command = ViewModel.NavigateBackCommand
            };

            // Children are laid out in list order, so cancel sits before confirm.
            ContentView stackLayout = new X2StackLayout
            {
                Padding = new Thickness(0, 5, 0, 5),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                BackgroundColor = Color.White,
                Children = { cancelButton, okButton }
            };
            // The bar replaces the page's navigation action area with these two buttons.
            Page.NavigationBarActionLayout = stackLayout;
        }
    }
}
