using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.Model;
using QuadaRio.Utils;

namespace QuadaRio.ViewModels.Base
{
    /// <summary>
    /// A view model shown through Context: its view is named by [AssociatedView]. Navigation
    /// disposes it when its page is destroyed, unless DisposeOnNavigation is cleared.
    /// </summary>
    public class BaseViewModel : BindableObject, IDisposable
    {
        public BaseViewModel(Context ctx)
        {
            Ctx = ctx;
        }

        public Context Ctx { get; }

        public bool DisposeOnNavigation { get; protected set; } = true;

        /// <summary>
        /// Shared by the view model's commands; busy while any of them runs.
        /// </summary>
        public AsyncCommandSemaphore CommandSemaphore { get; } = new AsyncCommandSemaphore();

        /// <summary>
        /// Runs once the view model's page has been shown.
        /// </summary>
        public virtual Task AfterNavigationAsync()
        {
            return Task.CompletedTask;
        }

        public Task Push(BaseViewModel vm)
        {
            return Ctx.Push(vm);
        }

        public Task Push<TVm>() where TVm : BaseViewModel
        {
            return Ctx.Push((TVm)Activator.CreateInstance(typeof(TVm), Ctx));
        }

        public Task Push<TVm, TModel>(TModel model) where TVm : BaseViewModel
        {
            return Ctx.Push((TVm)Activator.CreateInstance(typeof(TVm), Ctx, model));
        }

        public Task PushSelf()
        {
            return Ctx.Push(this);
        }

        public Task PushAddress(Address address)
        {
            return Ctx.Push(new AddressViewModel(Ctx, address));
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// A view model of one model object; it receives the object's change signals until disposed.
    /// </summary>
    public class BaseViewModel<T> : BaseViewModel, IChangeSignalResponder where T : ModelObject
    {
        public BaseViewModel(Context ctx, T model) : base(ctx)
        {
            Model = model;
            ChangeSignalService.Subscribe(model, this);
        }

        public T Model { get; }

        /// <summary>
        /// By default every binding is refreshed.
        /// </summary>
        public virtual void OnChangeSignaled(object source, string[] changes)
        {
            OnPropertyChanged(null);
        }

        public override void Dispose()
        {
            ChangeSignalService.Unsubscribe(Model, this);
            base.Dispose();
        }
    }
}
