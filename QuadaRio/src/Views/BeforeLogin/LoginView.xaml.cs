/*
 * Builds the login page from compiled XAML, then on each size allocation logs the new size and
 * sets the logo layout's padding for landscape or portrait.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using FontAwesome;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using QuadaRio.ViewModels.BeforeLogin;
using QuadaRio.Controls;

namespace QuadaRio.Views.BeforeLogin
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginView : X2ContentPage
    {
        public LoginView()
        {
            InitializeComponent();
        }
        protected override void OnSizeAllocated(Double width, Double height)
        {
            base.OnSizeAllocated(width, height);
            X2Log.WriteLine( string.Format( "LoginView.OnSizeAllocated. Width: {0}. Height: {1}", width, height ) );
            // Landscape only when width strictly exceeds height, so a square 400 by 400 allocation
            // gets the portrait padding.
            if(width > height)
            {
                LayoutLogo.Padding = new Thickness(40, 20, 40, 0); 
            }
            else
            {
                LayoutLogo.Padding = new Thickness(20, 40, 20, 20);
            }
        }
    }
}
