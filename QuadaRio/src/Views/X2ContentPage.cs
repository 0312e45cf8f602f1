/*
 * A content page whose back button pops the page only when PageUtilities.CanNavigate approves a
 * Back move.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Utils.Navigation;

namespace QuadaRio.Views
{
    public class X2ContentPage : ContentPage
    {
        protected override bool OnBackButtonPressed()
        {
            if (Utils.Navigation.PageUtilities.CanNavigate(this, NavigationMode.Back, false))
            {
                return base.OnBackButtonPressed();
            }

            // Returning true marks the press as handled, so the page stays open.
            return true;
        }
    }
    

}
