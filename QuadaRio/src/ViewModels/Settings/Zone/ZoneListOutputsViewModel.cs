/*
 * Shows the alarm outputs of one zone as ZoneOutputViewModel children and writes the whole list
 * back to the zone's address as JSON. DoAdd asks whether the output is a single address or a
 * multicast group, builds it, marks it ForceSave, adds it to the list and opens its page. The
 * children receive this view model so they can call Delete and Save. Save first clears each
 * old-style output setting flagged on the zone, then stores the serialized list under one config
 * key.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

using QuadaRio.Controls;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Utils.Extensions;
using QuadaRio.Views.Settings.Zone;

namespace QuadaRio.ViewModels.Settings.Zone
{
    [AssociatedView(typeof(ZoneListOutputsPage))]
    public class ZoneListOutputsViewModel : BaseViewModel<Model.Zone>
    {

        #region Fields
        /// <summary>
        /// Backs Saving; the setter raises a change only when the value actually differs.
        /// </summary>
        private bool _saving;
        #endregion

        #region Properties

        public Model.Site Site { get; }
        public Model.Zone Zone => Model;
        public ObservableCollection<ZoneOutputViewModel> Outputs { get; private set; }
            = new ObservableCollection<ZoneOutputViewModel>();

        public AsyncCommand AddCommand { get; }
        public bool Saving
        {
            get => _saving;
            set
            {
                if (_saving == value)
                {
                    return;
                }
                _saving = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Built from a function, so the text is rebuilt with the zone name each time it is
        /// evaluated.
        /// </summary>
        public LocalizedString PageTitle { get; }

        #endregion

        #region Constructor

        public ZoneListOutputsViewModel(Context ctx, Model.Zone model, Model.Site site)
            : base(ctx, model)
        {
            DisposeOnNavigation = false;
            Site = site;

            AddCommand = new AsyncCommand(DoAdd);

            InitializeValues();
            PageTitle = new LocalizedString(() => I18n.AlarmOutputs + ": " + Zone.Name);
        }
        #endregion

        #region Signal Listeners

        public override void OnChangeSignaled(object source, string[] changes)
        {
            // Rebuilds the list before the base handler runs, so the base handler already sees the
            // new list.
            InitializeValues();

            base.OnChangeSignaled(source, changes);
        }

        void InitializeValues()
        {
            // A new output not saved yet is kept: its page may still be open and saves the list.
            var unsaved = Outputs.Where(o => o.ForceSave).ToList();
            // Outputs read from the zone get new view models, so the old ones are disposed.
            // Outputs not yet saved are kept and added after the zone's outputs.
            Outputs.Except(unsaved).DisposeItems();
            Outputs.Clear();
            Outputs = new ObservableCollection<ZoneOutputViewModel>(Zone.Outputs.Select(o => new ZoneOutputViewModel(Ctx, o, this)).Concat(unsaved));
        }

        #endregion

        #region Command implementations

        async Task DoAdd()
        {
            var title_address = I18n.ZoneOutputSingle;
            var title_multicast = I18n.ZoneOutputMulticast;

            // Returns the chosen display string, which is matched to a type below; any other
            // result, including cancel, leaves Invalid and ends the command.
            var output_type = await new PickerDialog
            {
                Title = I18n.ZoneOutputPickType,
                Options = new[] { title_address, title_multicast }.ToList(),
                SelectedItem = OutputType.Invalid,
            }.ShowDialogAsync() as string;

            var type = OutputType.Invalid;

            if (output_type == title_address)
            {
                type = OutputType.Single;
            }
            else if (output_type == title_multicast)
            {
                type = OutputType.Group;
            }

            if (type == OutputType.Invalid)
            {
                return;
            }

            ZoneOutputViewModel new_output;

            switch (type)
            {
                case OutputType.Single:
                {
                    // Only addresses with a positive type are offered; the search matches names
                    // without regard to case, and null means cancelled.
                    var select_address = await new PickerDialog
                    {
                        Options = Site.Addresses
                            .Where(address => (int)address.Type > 0)
                            .Select(address => new PickerOption { Key = address, Display = address.Name }),

                        Title = I18n.AlarmOutputs,
                        SearchFilterFunction = (obj, text) => (obj as Model.Address)?.Name.ToLowerInvariant().Contains(text.ToLowerInvariant()) ?? false
                    }.ShowDialogAsync<Model.Address>();

                    if (select_address == null)
                    {
                        return;
                    }

                    new_output = new ZoneOutputViewModel(Ctx, new ZoneOutput(select_address, 10), this);
                }
                    break;

                case OutputType.Group:
                {
                    int group;
                    // Asks again until the input parses to a number from 0 to 255; blank input or
                    // Cancel ends the command. For example, "300" shows the limit error and asks
                    // again, while " 7 " is trimmed and accepted.
                    do
                    {
                        var input = await App.Current.MainPage.DisplayPromptAsync(
                            I18n.ZoneOutputMulticastGroup, I18n.ZoneOutputMulticastGroup, I18n.OK, I18n.Cancel, null, -1, Keyboard.Numeric, "1");

                        if (string.IsNullOrWhiteSpace(input))
                        {
                            return;
                        }

                        input = input.Trim();

                        if (int.TryParse(input, out group) && group >= 0 && group <= 255)
                        {
                            break;
                        }

                        await App.Current.MainPage.DisplayAlert(I18n.ZoneOutputMulticastGroup, I18n.ZoneOutputMulticastGroupLimitError, I18n.OK);
                    } while (true);

                    // 0 passes the range check but adds no output.
                    if (group == 0)
                    {
                        return;
                    }

                    new_output = new ZoneOutputViewModel(Ctx, new ZoneOutput(group, 10), this);
                }
                    break;

                default:
                    return;
            }

            // ForceSave keeps the output through list rebuilds until it is saved; it is added to
            // the list before its page opens.
            new_output.ForceSave = true;
            Outputs.Add(new_output);
            await Ctx.Push(new_output, false);
        }

        /// <summary>
        /// Removes the output, closes its page, disposes it and saves the shorter list, so a
        /// deletion is sent without a separate save.
        /// </summary>
        public async Task Delete(ZoneOutputViewModel output)
        {
            Outputs.Remove(output);
            await Ctx.Pop(true);

            output.Dispose();
            await Save();
        }

        public async Task Save()
        {
            Saving = true;

            // The whole list is serialized, including outputs whose pages are still open.
            string output_data = JsonConvert.SerializeObject(Outputs.Select(o => o.Output));

            // Each old setting flagged on the zone is cleared one at a time, and every call is
            // awaited before the new list is written.
            if (Zone.OldOutputAddress)
            {
                await Zone.Address.ChangeConfig("zone_config_alarm_output_address", "", false);
            }
            if (Zone.OldAlarmOutputs)
            {
                await Zone.Address.ChangeConfig("zone_config_alarm_outputs", "", false);
            }
            if (Zone.OldOutputTime)
            {
                await Zone.Address.ChangeConfig("zone_config_alarm_output_time_1", "", false);
            }
            if (Zone.OldMulticastGroup)
            {
                await Zone.Address.ChangeConfig("zone_config_multicast_group", "", false);
            }

            await Zone.Address.ChangeConfig("zone_config_outputs", output_data, false);

            Saving = false;
        }
        #endregion

        #region Lifecycle
        public override void Dispose()
        {
            base.Dispose();

            Outputs.DisposeAndClearItems();
        }
        #endregion
    }
}
