/*
 * Connects a NavigationPage's Popped event to PageUtilities.HandleSystemGoBack, passing the popped
 * page and the page now on top of the stack.
 */
using Xamarin.Forms;

namespace QuadaRio.Utils.Navigation
{
    public class NavigationPageSystemGoBackBehavior : BehaviorBase<NavigationPage>
    {
        protected override void OnAttachedTo(NavigationPage entry)
        {
            entry.Popped += NavigationPage_Popped;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(NavigationPage entry)
        {
            // Unsubscribing stops a detached behavior from reacting to later pops.
            entry.Popped -= NavigationPage_Popped;
            base.OnDetachingFrom(entry);
        }

        private void NavigationPage_Popped(object sender, NavigationEventArgs e)
        {
            PageUtilities.HandleSystemGoBack(e.Page, AssociatedObject.CurrentPage);
        }
    }
}
