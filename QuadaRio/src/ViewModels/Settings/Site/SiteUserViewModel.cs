using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.ViewModels.Settings.Site
{
    /// <summary>
    /// One guest user of a site, shown in SiteUserDialog: change the user's access or remove the
    /// user from the site, which closes the dialog.
    /// </summary>
    public class SiteUserViewModel : BaseViewModel<Model.Site>
    {
        private readonly Action _close;

        public Model.Site Site => Model;

        public SiteUserInfo User { get; private set; }

        public string GuestAccessText => User.GuestAccess is GuestAccess access
            ? App.TranslateCode(access.ToString(), access.ToString())
            : I18n.None;

        /// <summary>
        /// Translated names in enum order; SetGuestAccess maps the chosen text back.
        /// </summary>
        public string[] GuestAccessOptions =>
            Enum.GetNames(typeof(GuestAccess)).Select(name => App.TranslateCode(name, name)).ToArray();

        public AsyncCommand RemoveUser { get; }

        /// <param name="close">Closes the dialog once the user is removed.</param>
        public SiteUserViewModel(Context ctx, Model.Site site, SiteUserInfo user, Action close) : base(ctx, site)
        {
            User = user;
            _close = close;
            RemoveUser = new AsyncCommand(DoRemoveUser);
        }

        public async Task SetGuestAccess(object sender, string value)
        {
            var access = Enum.GetValues(typeof(GuestAccess)).Cast<GuestAccess>()
                .FirstOrDefault(option => App.TranslateCode(option.ToString(), option.ToString()) == value);
            await Site.ChangeUserAccess(User.Username, access);
        }

        /// <summary>
        /// The user's entry is taken again from the site's reloaded user list.
        /// </summary>
        public override void OnChangeSignaled(object source, string[] changes)
        {
            var updated = (Site.SiteUsers ?? new SiteUserInfo[0]).Where(info => info.Username == User.Username).ToList();
            if (updated.Count > 0)
                User = updated[0];
            base.OnChangeSignaled(source, changes);
        }

        private async Task DoRemoveUser()
        {
            var remove = await Application.Current.MainPage.DisplayAlert(I18n.Remove,
                $"{I18n.SiteRemoveGuestUser} \"{User.Username}\"?", I18n.Remove, I18n.Cancel);
            if (!remove)
                return;

            await Site.RemoveUser(User.Username);
            _close?.Invoke();
        }
    }
}
