/*
 * Shared busy tracking and an awaitable ICommand. AsyncCommandSemaphore counts how many commands
 * sharing it are running and reports the busy and free state with change notifications.
 * AsyncCommand runs an async delegate and refuses to start again while it is running. A blocking
 * command also refuses to start while its semaphore is busy, and raises CanExecuteChanged whenever
 * the semaphore reports a change. Execute starts ExecuteAsync without waiting, and ExecuteAsync
 * catches any exception, logs it and stores it on the app context.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using System.Threading.Tasks;
using Xamarin.CommunityToolkit.Helpers;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace QuadaRio.Utils {
    public class AsyncCommandSemaphore : INotifyPropertyChanged {
        /// <summary>
        /// Each call must be paired with DecUseCount, because IsBusy clears only when the count
        /// returns to zero.
        /// </summary>
        public void IncUseCount() {
            _use_count++;
            IsBusy = true;
        }

        public void DecUseCount() {
            // With two overlapping commands the count goes from 2 to 1 and the semaphore stays
            // busy, then from 1 to 0 and it becomes free.
            if (--_use_count == 0) {
                IsBusy = false;
            }
        }

        private int _use_count = 0;

        #region Properties

        public bool IsBusy {
            get { return _is_busy; }
            private set {
                // Notifications fire only on real transitions, so nested increments do not
                // re-notify listeners.
                if (IsBusy == value) {
                    return;
                }
                _is_busy = value;
                OnPropertyChanged();
                // IsFree is derived from IsBusy and has no setter of its own, so its change is
                // announced here.
                OnPropertyChanged("IsFree");
            }
        }

        private bool _is_busy = false;

        public bool IsFree {
            get { return !IsBusy; }
        }

        #endregion
        #region INotifyPropertyChanged Impl

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string property_name = null) {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(property_name)
            );
        }

        #endregion
    }

    public class AsyncCommand : ICommand, INotifyPropertyChanged {
        #region Constructors

        public AsyncCommand(
            Func<object, Task> execute,
            Func<object, bool> can_execute = null,
            AsyncCommandSemaphore semaphore = null,
            bool blocking_semaphore = true
        ) {
            _execute = execute;
            _canExecute = can_execute;
            Semaphore = semaphore;
            BlockingSemaphore = blocking_semaphore;

            // Only blocking commands subscribe, because only they read the semaphore in
            // CanExecute.
            if (Semaphore != null && BlockingSemaphore) {
                Semaphore.PropertyChanged += (_, __) => ChangeCanExecute();
            }
        }

        /// <summary>
        /// A null can_execute stays null, so CanExecute falls back to true; the cast gives the
        /// conditional operator a common type.
        /// </summary>
        public AsyncCommand(
            Func<Task> execute,
            Func<bool> can_execute = null,
            AsyncCommandSemaphore semaphore = null,
            bool blocking_semaphore = true
        ) : this(
            _ => execute(), 
            can_execute == null ? (Func<object, bool>) null : _ => can_execute(),
            semaphore, blocking_semaphore
        ) { }

        #endregion
        #region Properties

        public AsyncCommandSemaphore Semaphore { get; }

        public bool BlockingSemaphore { get; }

        public bool IsExecuting {
            get { return _isExecuting; }
            // This setter notifies even when the value is unchanged, and it re-queries CanExecute
            // each time.
            private set {
                _isExecuting = value;
                OnPropertyChanged();
                ChangeCanExecute();
            }
        }

        #region private fields

        /// <summary>
        /// Handlers are held weakly, so subscribers are not kept alive by the command.
        /// </summary>
        private readonly WeakEventManager _canExecuteEventManager = new WeakEventManager();

        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private bool _isExecuting;
        #endregion

        #endregion
        async public Task ExecuteAsync(object param = null) {
            // A call made while the command is running or blocked returns at once without running
            // the delegate.
            if (!CanExecute(param)) {
                return;
            }
            try {
                // The semaphore is incremented before IsExecuting raises CanExecuteChanged, so
                // commands sharing it already see it as busy.
                Semaphore?.IncUseCount();
                IsExecuting = true;
                await _execute(param);
            } catch (Exception err) {
                X2Log.TrackError(err, new Dictionary<string, string> { { "Category", "Task" } });
                App.Current.Context.Exception = (ExceptionViewModel)err;
            } finally {
                // Runs whether the delegate succeeded or failed, which keeps the use count
                // balanced.
                Semaphore?.DecUseCount();
                IsExecuting = false;
            }
        }

        #region ICommand Impl

        public void Execute() {
            Execute(null);
        }

        public event EventHandler CanExecuteChanged {
            add { _canExecuteEventManager.AddEventHandler(value); }
            remove { _canExecuteEventManager.RemoveEventHandler(value); }
        }

        public bool CanExecute(object parameter) {
            if (IsExecuting) {
                return false;
            }
            // A missing semaphore counts as free; a non-blocking command still updates the count
            // but ignores it here.
            if (BlockingSemaphore && !(Semaphore?.IsFree ?? true)) {
                return false;
            }
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter) {
            // Returns before the async work finishes; failures surface only through ExecuteAsync's
            // handler.
            ExecuteAsync(parameter).FireAndForget();
        }

        public void ChangeCanExecute() {
            _canExecuteEventManager.RaiseEvent(this, EventArgs.Empty, nameof(CanExecuteChanged));
        }
        #endregion
        #region INotifyPropertyChanged Impl

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string property_name = null) {
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(property_name)
            );
        }

        #endregion
    }
}
