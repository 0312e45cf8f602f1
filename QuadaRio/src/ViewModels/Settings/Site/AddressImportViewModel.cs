/*
 * Reads a chosen file line by line on a background task, splitting each line at semicolons into an
 * address and an optional name and dropping repeated addresses. It then fills the observable list
 * on the main thread or, for a file that yields no rows, alerts and leaves the page.
 * CollectionChanged hooks each row's PropertyChanged, so any change to list membership or
 * selection refreshes the select icon, the count text and whether the import command can run. The
 * import asks for confirmation, sends the selected rows as JSON to the site's cloud service,
 * refreshes the site's addresses, and then reports success and fail counts or shows the raw server
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using QuadaRio.Model;
using QuadaRio.Services;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Parts;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QuadaRio.ViewModels.Settings.Site
{
    [AssociatedView(typeof(Views.Settings.Site.AddressImportView))]
    public class AddressImportViewModel : BaseViewModel<Model.Site>
    {
        public Model.Site Site => Model;

        /// <summary>
        /// Empty until parsing finishes; rows are added only on the main thread.
        /// </summary>
        public ObservableCollection<ImportAddress> Addresses { get; } = new ObservableCollection<ImportAddress>();

        public ICommand SelectButtonAction { get; }

        public AsyncCommand StartImportAction { get; }

        /// <summary>
        /// Three states: all rows selected, some selected, none selected. An empty list counts as
        /// all selected, because All is true for no elements.
        /// </summary>
        public string SelectButtonIcon
        {
            get
            {
                if (Addresses.All(e => e.IsSelected)) return "\uF14A"; // fas: check-square
                else if (Addresses.Any(e => e.IsSelected)) return "\uF146"; // fas: minus-square
                else return "\uF0C8"; // fas: square
            }
        }

        public string SelectButtonText => Formatting.FormatZeroOneMany(Addresses.Count(addr => addr.IsSelected),
            Resources.I18n.SelectedCount);

        public string StartImportText => Resources.I18n.CSVImportStart + ": " + Site.Name;

        public LocalizedString PageTitle { get; }

        public AddressImportViewModel(Context ctx, Model.Site model, FileBase fileResult) : base(ctx, model)
        {
            Addresses.CollectionChanged += CollectionChanged;

            SelectButtonAction = new Command(DoSelectButtonAction);
            // Runs only while at least one row is selected; OnChange re-evaluates this whenever a
            // row or the list changes.
            StartImportAction = new AsyncCommand(DoStartImportAction, _ => Addresses.Any(a => a.IsSelected));
            PageTitle = new LocalizedString(() => Resources.I18n.CSVImport + ": " + Site.Name);

            // Parsing runs off the UI thread, so the constructor returns before any rows exist.
            Task.Run(async () =>
            {
                var file = await fileResult.OpenReadAsync();
                using (var buffered = new BufferedStream(file))
                using (var reader = new StreamReader(buffered))
                {
                    var importAddresses = new List<ImportAddress>();
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only the first two fields are used. "abc;Office" gives address "abc" and
                        // name "Office". "abc" gives "abc" for both. "abc;" gives an empty name.
                        var row = line.Split(';');
                        var address = row.Length > 1 ? row[0] : line;
                        var name = row.Length > 1 ? row[1] : address;

                        // Skips a row whose untrimmed address equals the Address of a row already
                        // kept.
                        if (importAddresses.All(a => a.Address != address))
                        {
                            importAddresses.Add(new ImportAddress { Address = address.Trim(), Name = name.Trim() });
                        }
                    }

                    // Collection changes and alerts must run on the UI thread, because bindings
                    // observe Addresses.
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        if (importAddresses.Count > 0)
                        {
                            // Each Add raises CollectionChanged, which subscribes the row and
                            // refreshes the derived properties.
                            importAddresses.ForEach(a => Addresses.Add(a));
                        }
                        else
                        {
                            await App.Current.MainPage.DisplayAlert(QuadaRio.Resources.I18n.ImportEmptyFile, null, QuadaRio.Resources.I18n.OK);
                            await Ctx.Pop(true);
                        }
                    });
                }

                file.Close();
            });
        }

        /// <summary>
        /// Toggles the whole list: if any row is selected, all are cleared; otherwise all are
        /// selected.
        /// </summary>
        private void DoSelectButtonAction()
        {
            var selectState = !Addresses.Any(addr => addr.IsSelected);
            foreach (var address in Addresses)
            {
                address.IsSelected = selectState;
            }
        }

        private async Task DoStartImportAction(object o)
        {
            // Takes a snapshot of the selection before the dialog awaits, so the rows sent match
            // the count in the question.
            var toImport = Addresses.Where(address => address.IsSelected).ToList();
            var question = Formatting.FormatZeroOneMany(toImport.Count, Resources.I18n.SiteSaveAddress, Site.Name);
            var save = await App.Current.MainPage.DisplayAlert(Resources.I18n.Save, question, Resources.I18n.Save, Resources.I18n.Cancel);
            if (!save) return;

            var wait = await IndicatorPage.Show(Resources.I18n.Detectors + "...");
            JToken result = await Site.Cloud.SaveAddressesToSite(Site.ID, Newtonsoft.Json.JsonConvert.SerializeObject(toImport));
            // The site's address list is refreshed whatever the server answered, before the busy
            // indicator is dismissed.
            await Site.UpdateAddresses.ExecuteAsync();
            await wait.Dismiss();

            X2Log.WriteDebugLine("save result: " + result);

            // A missing Status yields null and takes the error branch, which shows the whole
            // reply.
            if (result["Status"]?.ToString() == "ok")
            {
                var successes = result["SuccessCount"]?.ToString();
                var failures = result["FailCount"]?.ToString();
                var message = string.Format(Resources.I18n.ScanSaveDone, successes, failures);
                await App.Current.MainPage.DisplayAlert(Resources.I18n.ImportDone, message, Resources.I18n.OK);
                Addresses.Clear();
                await Ctx.Pop(true);
            }
            else
            {
                await App.Current.MainPage.DisplayAlert(Resources.I18n.error_server_error, result.ToString(), Resources.I18n.OK);
            }
        }

        /// <summary>
        /// Keeps subscriptions in step with the list: removed rows are unhooked, added rows are
        /// hooked, and then the bindings refresh.
        /// </summary>
        private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs eventArgs)
        {
            if (eventArgs.OldItems != null)
            {
                foreach (ImportAddress item in eventArgs.OldItems)
                {
                    item.PropertyChanged -= ItemChanged;
                }
            }

            if (eventArgs.NewItems != null)
            {
                foreach (ImportAddress item in eventArgs.NewItems)
                {
                    item.PropertyChanged += ItemChanged;
                }
            }

            OnChange();
        }

        private void ItemChanged(object sender, PropertyChangedEventArgs args)
        {
            OnChange();
        }

        /// <summary>
        /// Notifies the two derived texts and re-checks whether the import command can run.
        /// </summary>
        private void OnChange()
        {
            OnPropertyChanged("SelectButtonIcon");
            OnPropertyChanged("SelectButtonText");
            StartImportAction.ChangeCanExecute();
        }

        /// <summary>
        /// Detaches from the collection so it no longer calls back into this view model.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            Addresses.CollectionChanged -= CollectionChanged;
        }
    }
}
