/*
 * Shows one page at a time from the children of pageContainer and lets the user change page by
 * swiping or by clicking a tab. Both paths go through SelectPage, which sets the selected flag on
 * each page, stores the page and its index, and raises a change notification for SelectedIndex. On
 * Android the back button needs a second press to leave the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using QuadaRio.Resources;
using QuadaRio.Services;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Site {
    [DesignTimeVisible(true)]
    [XamlCompilation( XamlCompilationOptions.Compile )]
    public partial class SiteView : X2ContentPage {
        public IList<View> Pages => this.pageContainer.Children;
        public View SelectedPage { get; private set; }
        public int SelectedIndex { get; private set; }
        DateTime _lastBackPress = DateTime.MinValue;

        public SiteView() {
            InitializeComponent();
            SelectPage( Pages.FirstOrDefault() );
        }

        void View_Swiped( object sender, SwipedEventArgs e ) {
            var pages = Pages.ToList();
            // Swiping right steps back and any other direction steps forward, wrapping at both
            // ends: with 3 pages, swiping right on index 0 gives -1, which becomes 2.
            var selectedIndex = pages.IndexOf( this.SelectedPage ) + (e.Direction == SwipeDirection.Right ? -1 : 1);
            if( selectedIndex < 0 ) {
                selectedIndex = pages.Count - 1;
            } else if( selectedIndex >= pages.Count ) {
                selectedIndex = 0;
            }
            SelectPage( pages[selectedIndex] );
        }

        public void SelectPage(View page) {
            // With no pages, the constructor passes null, which equals the initial SelectedPage,
            // so nothing happens.
            if( page == this.SelectedPage ) {
                return;
            }

            foreach( var view in this.Pages ) {
                SiteViewTab.SetSelected( view, view == page );
            }
            this.SelectedPage = page;
            this.SelectedIndex = this.Pages.IndexOf( page );
            // Only SelectedIndex raises a change notification; SelectedPage does not.
            OnPropertyChanged( nameof( SelectedIndex ) );
        }

        void Tab_Clicked(SiteViewTab tab) {
            SelectPage( tab.Page );
        }

        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();

            if( this.BindingContext is BaseViewModel viewModel ) {
                viewModel.AfterNavigationAsync().FireAndForget();
            }
        }

        protected override bool OnBackButtonPressed() {
            if( DeviceInfo.Platform == DevicePlatform.Android ) {
                // A first press, or one 30 or more seconds after the last recorded press, shows a
                // hint and is consumed. A press 0.5 to 30 seconds later goes to the base handler.
                // A press under 0.5 seconds later is consumed.
                if( DateTime.Now >= _lastBackPress.AddSeconds( 30 ) ) {
                    DependencyService.Get<IMessageService>()?.ShortAlert( I18n.PressBackAgainToQuit );
                } else if( DateTime.Now >= _lastBackPress.AddSeconds( 0.5 ) ) {
                    return base.OnBackButtonPressed();
                }
                // Only consumed presses reset the timer, so a quick double press restarts the
                // window.
                _lastBackPress = DateTime.Now;

                return true;
            } else {
                return base.OnBackButtonPressed();
            }
        }
    }
}
