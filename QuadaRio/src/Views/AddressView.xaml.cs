/*
 * Code-behind for a Xamarin.Forms page: the constructor loads the XAML, then fills the detail area
 * and the command list's item template, and click handlers switch among three menus so that
 * opening one hides the others.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressView : X2ContentPage {
        public AddressView() {
            // Must run first, since it assigns DetailView and CommandList, which the next two
            // lines use.
            this.InitializeComponent();
            DetailView.Content = CreateAddressLayout();
            BindableLayout.SetItemTemplate(CommandList, CreateHeaderActionsTemplate());
        }

        /// <summary>
        /// Toggles this menu and forces the other two hidden; the other two handlers follow the
        /// same pattern.
        /// </summary>
        void ShowStatMenu_Clicked(object sender, EventArgs e) {
            StatMenu.ToggleVisible();
            CommandMenu.IsVisible = false;
            SideMenu.IsVisible = false;
        }

        void ShowCommandMenu_Clicked(object sender, EventArgs e) {
            CommandMenu.ToggleVisible();
            StatMenu.IsVisible = false;
            SideMenu.IsVisible = false;

        }
        void ShowSideMenu_Clicked(object sender, EventArgs e) {
            SideMenu.ToggleVisible();
            StatMenu.IsVisible = false;
            CommandMenu.IsVisible = false;
        }
        /// <summary>
        /// Hides all three menus, whichever was open.
        /// </summary>
        void HideAllMenus(object sender, EventArgs e) {
            SideMenu.IsVisible = false;
            StatMenu.IsVisible = false;
            CommandMenu.IsVisible = false;
        }
    }
}
