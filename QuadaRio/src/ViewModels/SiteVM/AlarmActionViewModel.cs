/*
 * Edits one alarm action of a site, or acts as the empty placeholder item when built with a null
 * action. InitializeValues copies the action's address, triggers and receiver channels into
 * pending fields that the view edits. DoSave compares pending with current values and saves the
 * receiver first, then the action. It then refreshes the whole site for a new action, or
 * re-initializes an existing one. Back navigation saves automatically, and DoDelete removes the
 * receiver and the action after confirmation; the parent list supplies the site, its addresses and
 * the shared update command.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Site;
using QuadaRio.Controls;

namespace QuadaRio.ViewModels.SiteVM
{
    [AssociatedView(typeof(AlarmActionView))]
    public class AlarmActionViewModel : BaseViewModel<Action>, INavigationAware
    {
        /// <summary>
        /// Shared option meaning all addresses: its Address is null and its ID is "*".
        /// </summary>
        public static readonly AddressOption AllAddressesPlaceholder = new AddressOption(null);
        public Action Action => Model;
        public IReadOnlyList<AddressOption> AvailableAddresses { get; private set; }

        public ActionListViewModel Parent { get; }
        private bool IsDeleting { get; set; }

        public bool IsNew { get; private set; }
        public bool IsPlaceholder => Action == null;
        public Receiver Receiver { get; private set; }
        /// <summary>
        /// Placeholder items show an empty title; an action without an address shows the
        /// all-addresses label.
        /// </summary>
        public string Title => IsPlaceholder ? "" : Action.Address?.Name ?? I18n.AddressesAll;
        /// <summary>
        /// Matches by ID. An action with no address has a null ID, which matches no option because
        /// the placeholder's ID is "*", so the fallback returns AllAddressesPlaceholder.
        /// </summary>
        public AddressOption CurrentAddress => AvailableAddresses?.FirstOrDefault(option => option.ID == Action?.Address?.ID) ?? AllAddressesPlaceholder;

        public string SmsNumber { get; private set; }
        public string EmailAddress { get; private set; }
        public string PushID { get; private set; }

        public IEnumerable<(string Code, string DisplayName)> Options => Action.FilterOptionStrings;
        public IEnumerable<string> CurrentTriggers => Action?.Triggers;
        public string CurrentTriggerSummary
        {
            get
            {
                if (CurrentTriggers != null)
                    return TriggerSelector.TriggerSummary(Options, CurrentTriggers);
                else
                    return null;
            }
        }

        public ObservableCollection<string> PendingTriggers { get; private set; } = new ObservableCollection<string>();
        public bool CurrentSmsEnabled => !string.IsNullOrWhiteSpace(Receiver?.Sms);
        public bool CurrentEmailEnabled => !string.IsNullOrWhiteSpace(Receiver?.Email);
        public bool CurrentPushEnabled => !string.IsNullOrWhiteSpace(Receiver?.PushUser);
        public AddressOption PendingAddress { get; set; }
        
        private bool _pendingSms;
        public bool PendingSmsEnabled
        {
            get => _pendingSms;
            set
            {
                _pendingSms = value;
                // Turning a channel on fills it from the signed-in user's profile, and turning it
                // off clears it; email and push below work the same way.
                SmsNumber = value ? Ctx.User.SMS : null;
                OnPropertyChanged(nameof(PendingSmsEnabled));
                OnPropertyChanged(nameof(SmsNumber));
            }
        }

        private bool _pendingEmail;
        public bool PendingEmailEnabled
        {
            get => _pendingEmail;
            set
            {
                _pendingEmail = value;
                EmailAddress = value ? Ctx.User.Email : null;
                OnPropertyChanged(nameof(PendingEmailEnabled));
                OnPropertyChanged(nameof(EmailAddress));
            }
        }

        private bool _pendingPush;
        public bool PendingPushEnabled
        {
            get => _pendingPush;
            set
            {
                _pendingPush = value;
                PushID = value ? Ctx.User.UserName : null;
                OnPropertyChanged(nameof(PendingPushEnabled));
                OnPropertyChanged(nameof(PushID));
            }
        }

        public ICommand ChangeAddress { get; }
        public AsyncCommand Update => Parent.Site.UpdateActionsAndReceivers;
        public AsyncCommand Save { get; }
        public AsyncCommand Delete { get; }

        public AlarmActionViewModel(ActionListViewModel parent, Action action) : base(parent.Ctx, action)
        {
            Parent = parent;
            Receiver = Action?.Receivers.FirstOrDefault();
            ChangeAddress = new Command((param) => DoChangeAddress((AddressOption)param));
            Save = new AsyncCommand(DoSave);
            // The page is popped only when DoDelete reports true, that is, when the item is a
            // placeholder, no pending triggers remain, or the user confirmed.
            Delete = new AsyncCommand(async () =>
            {
                if (await DoDelete())
                    await Ctx.Pop(true);
            });
            InitializeValues();
        }
        public override void OnChangeSignaled(object source, string[] changes)
        {
            InitializeValues();
        }

        public void InitializeValues()
        {
            if (Action == null) return;
            // IDs of zero or less mark an action not yet stored, which changes what DoSave and
            // DoDelete do.
            IsNew = Action.ID <= 0;
            AvailableAddresses = (new AddressOption[] { AllAddressesPlaceholder })
                .Concat(Parent.Site.Addresses.Select(addr => new AddressOption(addr)))
                .ToArray();

            // Order matters: the receiver values set here are replaced when PendingSmsEnabled and
            // the others are assigned below. An enabled channel therefore ends up holding the
            // user's profile value, and DoSave sees a difference whenever the stored receiver
            // value is not the current profile value.
            if (CurrentSmsEnabled)
                SmsNumber = Receiver?.Sms;
            if (CurrentEmailEnabled)
                EmailAddress = Receiver?.Email;
            if (CurrentPushEnabled)
                PushID = Receiver?.PushUser;

            PendingAddress = CurrentAddress;
            // Pending triggers start as a copy of the current ones on every initialization.
            PendingTriggers = new ObservableCollection<string>(CurrentTriggers ?? Enumerable.Empty<string>());
            PendingSmsEnabled = CurrentSmsEnabled;
            PendingEmailEnabled = CurrentEmailEnabled;
            PendingPushEnabled = CurrentPushEnabled;
            OnPropertyChanged(null);
        }

        private void DoChangeAddress(AddressOption newAddress)
        {
            PendingAddress = newAddress;
            OnPropertyChanged(nameof(PendingAddress));
        }

        private async System.Threading.Tasks.Task DoSave()
        {
            if (IsPlaceholder || IsDeleting) return;
            
            // With no triggers and no channel left, the action is deleted instead of saved.
            if (PendingTriggers.Count == 0 && !PendingSmsEnabled && !PendingEmailEnabled && !PendingPushEnabled)
            {
                await DoDelete();
                return;
            }

            bool receiverDiffers = false;
            // A missing receiver is created for the action's site and always counts as changed.
            if (Receiver == null)
            {
                Receiver = new Receiver(Action.Site);
                receiverDiffers = true;
            }
            else if (SmsNumber != Receiver.Sms || EmailAddress != Receiver.Email || PushID != Receiver.PushUser)
                receiverDiffers = true;
            if (receiverDiffers)
            {
                // Disabled channels are written as null.
                Receiver.Sms = PendingSmsEnabled ? SmsNumber : null;
                Receiver.Email = PendingEmailEnabled ? EmailAddress : null;
                Receiver.PushUser = PendingPushEnabled ? PushID : null;
                try
                {
                    await Receiver.Save();
                }
                catch (System.Exception e)
                {
                    Ctx.Exception = e;
                    Update.Execute();
                    return;
                }
            }
            // The action is saved only when the address, the trigger set or the receiver changed;
            // a newly created receiver differs from the first stored one, which forces a save.
            // Only CloudException is caught here.
            if ((CurrentAddress.ID != PendingAddress.ID) || !CurrentTriggers.ScrambledEquals(PendingTriggers) || Action.Receivers.FirstOrDefault() != Receiver)
            {
                Action.Address = PendingAddress.Address;
                Action.Triggers = PendingTriggers.ToList();
                Action.Receivers = new List<Receiver> { Receiver };
                try
                {
                    await Action.Save();
                }
                catch (QuadaRio.API.CloudException e)
                {
                    Ctx.Exception = e;
                    Update.Execute();
                    return;
                }
            }
            // A new action is followed by the site refresh; an existing one just re-copies its
            // values into the pending fields.
            if (IsNew)
                Update.Execute();
            else
                InitializeValues();
        }

        private async System.Threading.Tasks.Task<bool> DoDelete()
        {
            // The placeholder has nothing to delete and reports success, so the caller still pops.
            if (IsPlaceholder) return true;
            // Confirmation is asked only when pending triggers remain.
            bool result = PendingTriggers.Count == 0;
            if (!result)
                result = await App.Current.MainPage.DisplayAlert(I18n.ActionDelete, I18n.ActionDeletePromt, I18n.Delete, I18n.Cancel);
            if (!result)
                return false;
            // Marks deletion so the save that back navigation starts after the page pops returns
            // at once; OnNavigatedTo clears the flag.
            IsDeleting = true;
            try
            {
                if (Receiver != null)
                    await Receiver.Delete();
                // An unstored action has nothing to delete, so only its receiver is removed.
                if (!IsNew)
                    await Action.Delete();
            }
            catch (System.Exception e)
            {
                // Errors are recorded but still count as deleted, so the site is refreshed and the
                // caller pops the page.
                Ctx.Exception = e;
            }
            Update.Execute();
            return true;
        }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
            // Auto-saves only on back navigation and not while the custom picker popup is showing;
            // the save is not awaited.
            if (parameters.GetNavigationMode() == NavigationMode.Back && !Views.Parts.CustomPicker.IsShowingPopup)
                DoSave().FireAndForget();
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            IsDeleting = false;
        }

        /// <summary>
        /// Wraps an address for the address picker, with a null address standing for all addresses.
        /// Name is produced by the lambda, so the all-addresses label follows the current language.
        /// </summary>
        public class AddressOption
        {
            public Address Address { get; }
            public string ID { get; }
            public LocalizedString Name { get; }

            public AddressOption(Address address)
            {
                Address = address;
                ID = address?.ID ?? "*";
                Name = new LocalizedString(() => address?.Name ?? I18n.AddressesAll);
            }
        }
    }
}
