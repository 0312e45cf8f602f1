/*
 * Keeps the list of ScanItems for a site and four commands on it, each enabled only while the list
 * has an item. Adding a code creates its item and starts its cloud lookup. Every change to Results
 * re-raises the single/many properties and the commands' CanExecute. Items are disposed when they
 * leave the list through RemoveResult, ClearAll or disposal of the view model. Mailing and saving
 * both send the list as JSON of the items' opted-in fields.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Forms;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Parts;

namespace QuadaRio.Scanning
{
    /// <summary>
    /// The devices scanned for a site: their info can be refreshed, the list mailed, and the
    /// devices added to the site.
    /// </summary>
    [AssociatedView(typeof(ScanResultView))]
    public class ScanResultViewModel : BaseViewModel<Site>
    {
        public Site Site => Model;

        public ObservableCollection<ScanItem> Results { get; } = new ObservableCollection<ScanItem>();

        /// <summary>
        /// With exactly one item the view can show it alone; an empty list gives null and both
        /// flags false.
        /// </summary>
        public ScanItem SingleResult => Results.Count == 1 ? Results[0] : null;
        public bool HasSingleResult => Results.Count == 1;
        public bool HasManyResults => Results.Count > 1;

        public AsyncCommand RefreshInfo { get; }
        public AsyncCommand SendResults { get; }
        public AsyncCommand SaveResults { get; }
        public AsyncCommand ClearResults { get; }

        public ScanResultViewModel(Context ctx, Site site) : base(ctx, site)
        {
            // Lookups for all items run at once, and the command finishes when the last one does.
            RefreshInfo = new AsyncCommand(() => Task.WhenAll(Results.Select(item => item.UpdateInfo(Site.Cloud))), HasResults);
            SendResults = new AsyncCommand(DoSendResults, HasResults);
            SaveResults = new AsyncCommand(DoSaveResults, HasResults);
            ClearResults = new AsyncCommand(DoClearResults, HasResults);
            // The derived properties have no setters that raise change, so without this the views
            // and commands would not notice adds and removals.
            Results.CollectionChanged += (_, __) => OnResultsChanged();
        }

        private bool HasResults() => Results.Count > 0;

        private void OnResultsChanged()
        {
            OnPropertyChanged(nameof(SingleResult));
            OnPropertyChanged(nameof(HasSingleResult));
            OnPropertyChanged(nameof(HasManyResults));
            RefreshInfo.ChangeCanExecute();
            SendResults.ChangeCanExecute();
            SaveResults.ChangeCanExecute();
            ClearResults.ChangeCanExecute();
        }

        /// <summary>
        /// Adds a scanned code, unless it is already listed, and looks up its device.
        /// </summary>
        public Task AddResult(string code)
        {
            // Blank codes and repeats are ignored by exact text, so scanning the same code twice
            // yields one item and one lookup.
            if (string.IsNullOrWhiteSpace(code) || Results.Any(item => item.Code == code))
                return Task.CompletedTask;
            var item = new ScanItem(code);
            Results.Add(item);
            // The item is listed before its lookup ends, so it shows while loading.
            return item.UpdateInfo(Site.Cloud);
        }

        public Task RemoveResult(ScanItem item)
        {
            // Only an item actually removed is disposed; one not in the list is left alone.
            if (item != null && Results.Remove(item))
                item.Dispose();
            return Task.CompletedTask;
        }

        private async Task DoSendResults()
        {
            // The prompt is prefilled with the signed-in user's email, or empty without one. A
            // cancelled or blank answer sends nothing.
            var email = await App.Current.MainPage.DisplayPromptAsync(I18n.Email, I18n.SendToThisEmail, I18n.OK, I18n.Cancel,
                I18n.EmailAddress, -1, Keyboard.Email, Ctx.User?.Email ?? "");
            if (string.IsNullOrWhiteSpace(email))
                return;

            var status = await Site.Cloud.ExportAddresses(JsonConvert.SerializeObject(Results), email);
            await App.Current.MainPage.DisplayAlert(I18n.Email, status, I18n.OK);
        }

        /// <summary>
        /// Adds the listed devices to the site after a confirmation, then reports how many the
        /// cloud took; the list is emptied when it took them.
        /// </summary>
        private async Task DoSaveResults()
        {
            var question = Results.Count.FormatZeroOneMany(I18n.SiteSaveAddress, Site.Name);
            if (!await App.Current.MainPage.DisplayAlert(I18n.Save, question, I18n.Save, I18n.Cancel))
                return;

            var wait = await IndicatorPage.Show(I18n.Detectors + "...");
            var result = await Site.Cloud.SaveAddressesToSite(Site.ID, JsonConvert.SerializeObject(Results));
            // The site's address list is reloaded before the reply is checked, whether or not the
            // save succeeded.
            await Site.UpdateAddresses.ExecuteAsync();
            await wait.Dismiss();

            // A Status other than "ok", or none, shows the whole reply as the error and keeps the
            // list.
            if (result["Status"]?.ToString() == "ok")
            {
                var message = string.Format(I18n.ScanSaveDone, result["SuccessCount"], result["FailCount"]);
                await App.Current.MainPage.DisplayAlert(I18n.ImportDone, message, I18n.OK);
                ClearAll();
            }
            else
            {
                await App.Current.MainPage.DisplayAlert(I18n.error_server_error, result.ToString(), I18n.OK);
            }
        }

        private async Task DoClearResults()
        {
            if (await App.Current.MainPage.DisplayAlert(I18n.Delete, I18n.ScanClearPrompt, I18n.OK, I18n.Cancel))
                ClearAll();
        }

        private void ClearAll()
        {
            // Items are copied out before Clear so each can be disposed after it has left the
            // list.
            var items = Results.ToList();
            Results.Clear();
            items.ForEach(item => item.Dispose());
        }

        public override void Dispose()
        {
            ClearAll();
            base.Dispose();
        }
    }
}
