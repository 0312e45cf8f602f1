/*
 * Presents a site's code as plain text, as spaced large characters, and with its expiry, using
 * placeholders when no code exists. The commands create a code with the chosen expiry after
 * confirmation, email it to a prompted address, or delete it after confirmation. Share and delete
 * are enabled only while a code exists. The commands change the site without refreshing this view;
 * the page updates when OnChangeSignaled re-checks the commands and raises a change for all
 * properties.
 */
using System;
using System.Threading.Tasks;
using QuadaRio.Model;
using QuadaRio.Resources;
using QuadaRio.Services;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;
using QuadaRio.Views.Parts;
using Xamarin.Forms;

namespace QuadaRio.ViewModels.Settings.Site
{
    [AssociatedView(typeof(Views.Settings.Site.SiteCodePage))]
    public class SiteCodeViewModel : BaseViewModel<Model.Site>
    {
        public Model.Site Site => Model;

        /// <summary>
        /// A null, empty or whitespace code counts as missing.
        /// </summary>
        public bool HasSiteCode => !String.IsNullOrWhiteSpace(Site.SiteCode);

        public string SiteCodeDescription {
            get
            {
                if (!HasSiteCode) return I18n.SiteCodeMissing;
                else return Site.SiteCode;
            }
        }

        public string BigSiteCode {
            get
            {
                // Spaces out the code's characters, so "AB12CD" becomes "A B 1 2 C D".
                if (!HasSiteCode) return "- - - - - -";
                else return String.Join(" ", Site.SiteCode.ToCharArray());
            }
        }

        public string SiteCodeExpireDate
        {
            get
            {
                if (!HasSiteCode) return "";
                else return I18n.ExpireDate + ": " + Site.SiteCodeExpiration;
            }
        }

        /// <summary>
        /// Set from the view and read only by the create command; the confirmation shows just its
        /// date, as yyyy-MM-dd.
        /// </summary>
        public DateTime CreateSiteCodeExpireDate { get; set; }

        public AsyncCommand CreateSiteCode { get; }

        public AsyncCommand ShareSiteCode { get; }

        public AsyncCommand DeleteSiteCode { get; }

        public SiteCodeViewModel(Context ctx, Model.Site site) : base(ctx, site)
        {
            DisposeOnNavigation = false;

            CreateSiteCode = new AsyncCommand(DoCreateSiteCode);
            ShareSiteCode = new AsyncCommand(DoShareSiteCode, () => HasSiteCode);
            DeleteSiteCode = new AsyncCommand(DoDeleteSiteCode, () => HasSiteCode);
        }

        /// <summary>
        /// Runs after the site signals a change, for example after a code is created or deleted.
        /// </summary>
        public override void OnChangeSignaled(object source, string[] changes)
        {
            ShareSiteCode.ChangeCanExecute();
            DeleteSiteCode.ChangeCanExecute();
            OnPropertyChanged(null);
        }

        private async Task DoCreateSiteCode()
        {
            var question = String.Format("{0}: {1:yyyy-MM-dd}", Resources.I18n.ExpireDate, CreateSiteCodeExpireDate);
            bool create = await App.Current.MainPage.DisplayAlert(Resources.I18n.SiteCodeCreate, question, Resources.I18n.OK, Resources.I18n.Cancel);
            if (!create)
            {
                return;
            }

            await Site.CreateSiteCode(CreateSiteCodeExpireDate);
        }

        private async Task DoShareSiteCode()
        {
            // The prompt has no length limit (-1), an email keyboard and an empty initial value.
            var email = await App.Current.MainPage.DisplayPromptAsync(
                Resources.I18n.SiteCodeShare,
                Resources.I18n.SendToThisEmail,
                Resources.I18n.OK,
                Resources.I18n.Cancel,
                Resources.I18n.Email,
                -1,
                keyboard: Keyboard.Email,
                ""
            );
            // Cancel returns null, and a blank entry is ignored in the same way.
            if (String.IsNullOrWhiteSpace(email))
            {
                return;
            }

            await Site.ShareSiteCode(email);
            // Shows the toast only if a message service is registered; DependencyService.Get
            // returns null otherwise.
            DependencyService.Get<IMessageService>()?.ShortAlert(Resources.I18n.SiteCodeSent, null);
        }

        private async Task DoDeleteSiteCode()
        {
            // SiteCodeExpireDate already includes the expiry label, so the question reads as the
            // code followed by its expiry in parentheses.
            bool delete = await App.Current.MainPage.DisplayAlert(Resources.I18n.SiteCodeDelete, Resources.I18n.SiteCodeDelete + " " + Site.SiteCode + " (" + SiteCodeExpireDate + ")?", Resources.I18n.OK, Resources.I18n.Cancel);
            if (!delete)
            {
                return;
            }

            await Site.DeleteSiteCode();
        }
    }
}
