/*
 * Backs a timed dialog that lists addresses and counts down once per second. The constructor
 * stores the duration, queues the item list to be built on the main thread and starts the timer.
 * Each change to Duration refreshes item visibility, and the timer stops once Close is set or
 * Duration reaches zero.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels
{
    public class TimedDialogViewModel : BaseViewModel
    {
        public IReadOnlyList<TimedDialogItem> ItemList { get; set; }
        public string Title { get; set; }
        public bool HasItems { get; private set; }
        public bool Loading { get; private set; } = true;
        public bool Close { get; set; }
        public int Duration
        {
            get { return (int)GetValue(DurationProperty); }
            set { SetValue(DurationProperty, value); }
        }
        
        public TimedDialogViewModel(Context ctx, ModalDialog dialog, IReadOnlyList<Address> addresses, int duration)
            : base(ctx)
        {
            Duration = duration;

            // The list is built in a main-thread callback, so ItemList stays null until that runs,
            // and visibility refreshes before then return early.
            HandleTimedDialog(addresses).FireAndForget();
            UpdateTimer();
        }

        private Task HandleTimedDialog(IReadOnlyList<Address> addresses)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                ItemList = addresses.Select(item => new TimedDialogItem(item)).ToList();
                HasItems = ItemList.Count > 0;
                OnPropertyChanged(nameof(HasItems));

                Loading = false;
                OnPropertyChanged(nameof(Loading));

                UpdateVisibility();
            });

            return Task.CompletedTask;
        }

        private bool UpdateTimer()
        {
            Device.StartTimer(new System.TimeSpan(0, 0, 1), () =>
            {
                Duration--;
                // With a duration of 60, the ticks that reach 50, 40, 30, 20, 10 and 0 refresh
                // here a second time, on top of the refresh the Duration change triggers.
                if (Duration % 10 == 0)
                {
                    UpdateVisibility();
                }

                if (Close)
                    return false;

                // Returning false stops the timer. Close is checked first, so closing halts the
                // countdown even with time left.
                return Duration > 0;
            });

            return true;
        }
        
        static void DurationPropertyChanged(BindableObject obj, object oldValue, object newValue)
        {
            var vm = (TimedDialogViewModel)obj;

            if(oldValue != newValue)
                vm.Duration = (int)newValue;

            vm?.UpdateVisibility();
        }
        
        public static readonly BindableProperty DurationProperty =
            BindableProperty.Create("Duration", typeof(int), typeof(Label), 60, propertyChanged: DurationPropertyChanged);

        private void UpdateVisibility()
        {
            if (ItemList == null)
                return;

            foreach (var item in ItemList)
            {
                item.Update.Execute();
                item.IsVisible = item.HasFullStatus;
            }

            HasItems = ItemList.Any(item => item.IsVisible);
            OnPropertyChanged(nameof(HasItems));
            // A null property name signals that every property changed, so bindings re-read all
            // values, ItemList included.
            OnPropertyChanged(null);
        }
    }
}
