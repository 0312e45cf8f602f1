/*
 * Holds a waiting screen for a user until the user's update semaphore is free. Each change signal
 * rechecks the semaphore and, once it is free, replaces the navigation root with the main view
 * model without awaiting.
 */
using QuadaRio.ViewModels.Base;
using QuadaRio.Model;
using QuadaRio.Utils;
using QuadaRio.Views.Main;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.ViewModels
{
    [AssociatedView(typeof(WaitPage))]
    public class WaitViewModel : BaseViewModel<User>
    {
        public WaitViewModel(Context ctx, User model) : base(ctx, model)
        {
        }

        public override void OnChangeSignaled(object source, string[] changes)
        {
            if (Model.UpdateSemaphore.IsFree)
                Ctx.ChangeRoot(new MainViewModel(Ctx, Model)).FireAndForget();
        }
    }
}
