/*
 * Edits one zone output, which is either a single address or a multicast group, by staging changes
 * in the Pending properties instead of writing to the model at once. The Current and time
 * properties return the staged value when one is set and otherwise fall back to the model, with -1
 * or null meaning nothing is staged. The picker and prompt commands fill these staged values and
 * raise change notifications so bindings refresh. When the page is left by back navigation,
 * OnNavigatedFrom copies the staged values into the ZoneOutput and asks the owning
 * ZoneListOutputsViewModel to save; deletion also goes through that owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using QuadaRio.ViewModels.Base;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace QuadaRio.ViewModels.Settings.Zone
{
    [AssociatedView(typeof(Views.Settings.Zone.ZoneEditOutputPage))]
    public class ZoneOutputViewModel : BaseViewModel<ZoneOutput>, INavigationAware
    {
        public ZoneListOutputsViewModel OutputsVm { get; }
        /// <summary>
        /// When true, the next back navigation saves even if nothing is staged; OnNavigatedFrom
        /// sets it back to false once a save goes ahead.
        /// </summary>
        public bool ForceSave = false;

        public ZoneOutput Output => Model;

        public LocalizedString PageTitle { get; }
        public bool IsSingle => Output.Type == OutputType.Single;

        /// <summary>
        /// Only multicast outputs get an explanation, formatted with the site ID; single outputs
        /// get an empty string.
        /// </summary>
        public string MulticastExplanation => !IsSingle
            ? string.Format(I18n.ZoneOutputMulticastAddressExplanation, OutputsVm.Site.ID)
            : "";

        public Address CurrentAddress => PendingAddress ?? Output.Address;
        /// <summary>
        /// -1 means no group is staged. Example: PendingGroup 7 and Output.Group 3 give 7, while
        /// PendingGroup -1 gives 3.
        /// </summary>
        public int CurrentGroup => PendingGroup > -1 ? PendingGroup : Output.Group;
        public int Output1Time => PendingOutput1Time > -1 ? PendingOutput1Time : Output.Output1.Time;
        public int Output2Time => PendingOutput2Time > -1 ? PendingOutput2Time : Output.Output2.Time;

        public LocalizedString Output1TimeText { get; }
        public LocalizedString Output2TimeText { get; }

        public int PendingGroup { get; set; } = -1;
        public int PendingOutput1Time { get; set; } = -1;
        public int PendingOutput2Time { get; set; } = -1;
        /// <summary>
        /// Whenever a save goes ahead, these collections replace the model's trigger lists, so
        /// whatever they hold at that moment becomes the new trigger set.
        /// </summary>
        public ObservableCollection<string> PendingOutput1Triggers { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> PendingOutput2Triggers { get; } = new ObservableCollection<string>();
        public Address PendingAddress { get; set; }
        
        public IEnumerable<(string, string)> Options => ZoneOutput.FilterOptionStrings;

        /// <summary>
        /// Both summaries read the model's saved triggers, not the pending collections.
        /// </summary>
        public string CurrentOutput1TriggerSummary =>
            Controls.TriggerSelector.TriggerSummary(Options, Output.Output1.Triggers);

        public string CurrentOutput2TriggerSummary =>
            Controls.TriggerSelector.TriggerSummary(Options, Output.Output2.Triggers);

        #region commands

        public AsyncCommand EditCommand { get; }
        public AsyncCommand SelectAddress { get; }
        public AsyncCommand SelectGroup { get; }
        public AsyncCommand DeleteOutput { get; }

        #endregion

        public ZoneOutputViewModel(Context ctx, ZoneOutput model, ZoneListOutputsViewModel outputsVm) : base(ctx, model)
        {
            OutputsVm = outputsVm;
            EditCommand = new AsyncCommand(DoEdit);
            SelectAddress = new AsyncCommand(DoSelectAddress);
            SelectGroup = new AsyncCommand(DoSelectGroup);
            DeleteOutput = new AsyncCommand(DoDeleteOutput);

            // The text is rebuilt from Output1Time on each read, so it shows a staged time as soon
            // as SetOutput1Time raises a change for it.
            Output1TimeText = new LocalizedString(() =>
                I18n.Output1 + " - " + Formatting.FormatZeroOneMany(Output1Time, I18n.SecondsFormatted));
            Output2TimeText = new LocalizedString(() =>
                I18n.Output2 + " - " + Formatting.FormatZeroOneMany(Output2Time, I18n.SecondsFormatted));

            // For a single output the title uses CurrentAddress, so a picked but unsaved address
            // already appears in it.
            PageTitle = new LocalizedString(() => Output.Type == OutputType.Single
                ? CurrentAddress.Name
                : $"{I18n.ZoneOutputMulticast} - {CurrentGroup}");
        }

        private Task DoEdit()
        {
            return Ctx.Push(this);
        }

        private async Task DoSelectAddress()
        {
            // Only addresses whose Type, cast to int, is above zero are offered. Search is a
            // case-insensitive substring match on the name, and items that are not an Address
            // never match.
            var selectedAddress = await new Controls.PickerDialog
            {
                Options =
                    from address in OutputsVm.Site.Addresses
                    where (int)address.Type > 0
                    select new Controls.PickerOption {Key = address, Display = address.Name},
                Title = I18n.AlarmOutputs,
                SelectedItem = CurrentAddress,
                SearchFilterFunction = (obj, text) =>
                    (obj as Address)?.Name.ToLowerInvariant().Contains(text.ToLowerInvariant()) ?? false
            }.ShowDialogAsync<Address>();
            // A null result means the dialog closed without a choice, and the staged state is left
            // as it was.
            if (selectedAddress == null)
            {
                return;
            }

            PendingAddress = selectedAddress;
            // A null property name is the INotifyPropertyChanged signal that every property may
            // have changed, which also refreshes PageTitle and CurrentAddress.
            OnPropertyChanged(null);
        }

        private async Task DoSelectGroup()
        {
            int selectedGroup;
            // The prompt repeats until the input is valid or the user cancels. Its default text is
            // the current group, or 1 when no group is set.
            while (true)
            {
                var input = await App.Current.MainPage.DisplayPromptAsync(
                    I18n.ZoneOutputMulticastGroup,
                    I18n.ZoneOutputMulticastGroup,
                    I18n.OK,
                    I18n.Cancel,
                    null,
                    -1,
                    Keyboard.Numeric,
                    (CurrentGroup > -1 ? CurrentGroup : 1).ToString(CultureInfo.InvariantCulture)
                );
                // Cancel returns null, and blank input counts the same, so both leave without a
                // change.
                if (string.IsNullOrWhiteSpace(input))
                {
                    return;
                }

                input = input.Trim();
                // Only whole numbers from 0 to 255 are accepted. Example: " 12 " trims to 12 and
                // passes, while "300" shows the limit alert and prompts again.
                if (int.TryParse(input, out selectedGroup) && selectedGroup >= 0 && selectedGroup <= 255)
                {
                    break;
                }

                await App.Current.MainPage.DisplayAlert(I18n.ZoneOutputMulticastGroup,
                    I18n.ZoneOutputMulticastGroupLimitError, I18n.OK);
            }

            // A 0 passes the range check but is treated as no choice, so the staged group is not
            // changed.
            if (selectedGroup == 0)
            {
                return;
            }

            PendingGroup = selectedGroup;
            OnPropertyChanged(null);
        }

        private async Task DoDeleteOutput()
        {
            // The name comes from the saved model values, not from the staged ones.
            var outputName = IsSingle ? Output.Address.Name : string.Format(I18n.OutputGroup, Output.Group);
            var confirmMessage = string.Format(I18n.OutputDeletePrompt, outputName, OutputsVm.Zone.Name);
            var deleteConfirmed = await App.Current.MainPage.DisplayAlert(I18n.OutputDelete, confirmMessage,
                I18n.Delete, I18n.Cancel);

            if (!deleteConfirmed)
            {
                return;
            }

            var indicatorPage = await Views.Parts.IndicatorPage.Show();

            // The page is popped while the code waits for either the deletion or the dismissal of
            // the indicator, whichever finishes first. The deletion may therefore still be running
            // when this wait ends.
            await Task.WhenAll(
                Ctx.Pop(true),
                Task.WhenAny(
                    indicatorPage.WaitDismissal(),
                    OutputsVm.Delete(this)
                )
            );

            await indicatorPage.Dismiss();
        }

        public void SetOutput1Time(object sender, string value)
        {
            // int.Parse throws when the value is not an integer string.
            PendingOutput1Time = int.Parse(value);
            // Only the two properties that depend on the time are raised here, not all of them.
            OnPropertyChanged(nameof(Output1Time));
            OnPropertyChanged(nameof(Output1TimeText));
        }

        public void SetOutput2Time(object sender, string value)
        {
            PendingOutput2Time = int.Parse(value);
            OnPropertyChanged(nameof(Output2Time));
            OnPropertyChanged(nameof(Output2TimeText));
        }

        #region Navigation

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
            // Only back navigation commits changes. Other navigation keeps the staged state
            // untouched.
            if (parameters.GetNavigationMode() != NavigationMode.Back)
            {
                return;
            }

            // The save is skipped only when it is not forced, both trigger lists match the
            // model's, and no other value is staged.
            if (!(ForceSave || !Output.Output1.Triggers.ScrambledEquals(PendingOutput1Triggers) ||
                  !Output.Output2.Triggers.ScrambledEquals(PendingOutput2Triggers) ||
                  PendingAddress != null || PendingGroup > -1 || PendingOutput1Time > -1 || PendingOutput2Time > -1))
            {
                return;
            }

            ForceSave = false;
            // An address is applied only to single outputs and a group only to multicast ones; a
            // staged value of the other kind is ignored.
            if (IsSingle)
            {
                if (PendingAddress != null)
                {
                    Output.Address = PendingAddress;
                    // The Address object and its ID string are both updated so they stay in step.
                    Output.StringAddress = PendingAddress.ID;
                }
            }
            else
            {
                if (PendingGroup > -1)
                {
                    Output.Group = PendingGroup;
                }
            }

            if (PendingOutput1Time > -1)
            {
                Output.Output1.Time = PendingOutput1Time;
            }

            if (PendingOutput2Time > -1)
            {
                Output.Output2.Time = PendingOutput2Time;
            }

            Output.Output1.Triggers = PendingOutput1Triggers.ToList();
            Output.Output2.Triggers = PendingOutput2Triggers.ToList();

            // The save is not awaited, so navigation goes on while it runs.
            OutputsVm.Save().FireAndForget();
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
        }

        #endregion
    }
}
