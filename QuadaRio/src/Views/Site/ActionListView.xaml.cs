/*
 * Code-behind for a page of alarm actions: tapping an item pushes that item's view model, with
 * placeholder items swapped for a new action on the parent's site.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using QuadaRio.ViewModels.SiteVM;

namespace QuadaRio.Views.Site
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ActionListView : X2ContentPage
    {
		public ActionListView()
		{
			InitializeComponent ();
		}

        void Action_Tapped(object sender, EventArgs e)
        {
            // Taps from senders with no AlarmActionViewModel binding context end up null and are
            // ignored.
            AlarmActionViewModel aavm = (sender as BindableObject)?.BindingContext as AlarmActionViewModel;
            if (aavm != null)
            {
                if (aavm.IsPlaceholder)
                {
                    // The placeholder itself is never pushed; the new view model keeps the same
                    // parent.
                    aavm = new AlarmActionViewModel(aavm.Parent, new Model.Action(aavm.Parent.Site));
                }

                aavm.PushSelf();
            }
        }
    }
}
