/*
 * Holds the app-wide session state (signed-in user, active site, root view model and the exception
 * on display) and routes all page navigation through one place. Every push or pop first asks the
 * current page through CanNavigateAsync, then calls OnNavigatedFrom and OnNavigatedTo, and
 * destroys pages that leave the stack. Setting User swaps the root: to a LoginViewModel when
 * cleared, or to a WaitViewModel when a user logs in. PickSite and ChangeSite then choose the
 * active site and report it through ActiveSiteChanged to whichever MainViewModel is root.
 * Navigation errors go to X2Log.TrackError, and some of them are also shown through Exception.
 */
namespace QuadaRio.ViewModels.Base
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Microsoft.AppCenter;
    using Microsoft.AppCenter.Crashes;
    using Newtonsoft.Json;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using QuadaRio.Model;
    using QuadaRio.Utils;
    using QuadaRio.Utils.Extensions;
    using QuadaRio.Utils.Navigation;
    using QuadaRio.ViewModels.BeforeLogin;
    using QuadaRio.ViewModels.Settings;
    using QuadaRio.ViewModels.Settings.User;
    using QuadaRio.ViewModels.SiteVM;
    using QuadaRio.Views.Main;

    /// <summary>
    /// Derives from BindableObject so that OnPropertyChanged notifies bindings when Exception,
    /// HasException, User or ActiveSite change.
    /// </summary>
    public class Context : BindableObject
    {
        /// <summary>
        /// Preferences key for the last active site's ID; ChangeSite writes it and PickSite reads
        /// it, but neither does so when the platform is "WPF".
        /// </summary>
        private const string LastSiteKey = "last_site_id";
        private ExceptionViewModel _exception;
        /// <summary>
        /// Current root view model; only ChangeRoot assigns it.
        /// </summary>
        private BaseViewModel _root;
        private User _user;
        private Site _site;

        public Context()
        {
            // Signs out only after the user confirms the dialog, and keeps the stored user name
            // (keepName true).
            ExplicitLogoutCommand = new AsyncCommand(async () =>
            {
                if (await Application.Current.MainPage.DisplayAlert(Resources.I18n.SignOut, Resources.I18n.SignOutConfirmation, Resources.I18n.SignOut, Resources.I18n.Cancel))
                {
                    await ExplicitLogout(true);
                }
            });
        }

        /// <summary>
        /// The login view model becomes root before the stored login is tried, so Navigation and
        /// the login page already exist when that attempt runs.
        /// </summary>
        public async Task Init()
        {
            LoginViewModel vm = new LoginViewModel(this);
            await this.ChangeRoot(vm);

            await vm.TryStoredLoginAsync();
        }

        public bool HasException => Exception != null;

        public ExceptionViewModel Exception
        {
            get => _exception;
            set
            {
                // A cloud error whose code is canceled is dropped: assigning it clears the
                // displayed exception instead of showing it.
                if (value?.Exception is QuadaRio.API.CloudException cloudException && cloudException.Code == QuadaRio.API.ErrorCodes.canceled)
                {
                    value = null;
                }

                _exception = value;
                // HasException is derived from Exception, so both notifications are raised on
                // every assignment.
                OnPropertyChanged(nameof(Exception));
                OnPropertyChanged(nameof(HasException));
            }
        }
        /// <summary>
        /// Each read of this property builds a new Command; running it hides the current exception.
        /// </summary>
        public ICommand ClearException => new Command(() =>
        {
            Exception = null;
        });

        /// <summary>
        /// INavigation of the current root page; ChangeRoot replaces it, and every push and pop in
        /// this class goes through it.
        /// </summary>
        public INavigation Navigation { get; private set; }

        public BaseViewModel Root => _root;

        public Page GetCurrentPage()
        {
            return App.Current.MainPage.GetCurrentPage();
        }

        /// <summary>
        /// Replaces the whole page tree with a page for newRoot, tearing down the old root and its
        /// modal pages, then runs the new root's callbacks.
        /// </summary>
        public async Task ChangeRoot(BaseViewModel newRoot)
        {
            var currentRoot = App.Current.MainPage;
            // The modal stack is copied before MainPage is replaced, so those modal pages can
            // still be destroyed with the old root afterwards.
            var currentStack = currentRoot?.Navigation.ModalStack.ToList();

            // Deal with Event Subscriptions
            if (_root is MainViewModel oldMvm)
            {
                // The site-change event moves from the old MainViewModel to the new one, so only
                // the current root receives ActiveSiteChanged.
                ActiveSiteChanged -= oldMvm.ActiveSiteChanged;
            }
            X2Log.WriteLine($"Root {_root} -> {newRoot}");
            _root = newRoot;
            if (_root is MainViewModel newMvm)
            {
                ActiveSiteChanged += newMvm.ActiveSiteChanged;
            }

            // Root UI Changes
            Page newRootPage = CreatePage(Root);
            // A ContentPage is wrapped in a NavigationPage so the new Navigation supports
            // PushAsync; other page types are used as they are.
            if (newRootPage is ContentPage contentPage)
            {
                newRootPage = new NavigationPage(contentPage);
            }

            // Deal with Navigation State
            var parameters = PageUtilities.GetNavigationParameters(NavigationMode.New, false, false);
            // The old root gets OnNavigatedFrom before it stops being MainPage.
            currentRoot.OnNavigatedFrom(parameters);
            X2Log.WriteLine($"MainPage {App.Current.MainPage} -> {newRootPage}");
            App.Current.MainPage = newRootPage;
            // Navigation is taken from the new root page, so later pushes and pops act on the new
            // tree.
            Navigation = newRootPage.AttachBehaviorsAndReturnNavigation();
            if (currentRoot != null)
            {
                currentRoot.DestroyWithModalStack(currentStack);
            }

            try
            {
                // Any earlier error is cleared first; a failure in OnNavigatedTo or
                // AfterNavigationAsync is logged with page context and shown through Exception,
                // and is not rethrown to the caller.
                Exception = null;
                newRootPage.OnNavigatedTo(parameters);
                await Root.AfterNavigationAsync();
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<string, string>()
                    {
                        { "Category", "Navigation" },
                        { "NewRoot", newRoot.ToString() },
                        { "NewPage", newRootPage != null ? $"{newRootPage} -> {newRootPage.Title}" : "" },
                        {
                            "CurrentPage",
                            currentRoot != null ? $"{currentRoot} -> {currentRoot.Title}" : ""
                        }
                    };
                X2Log.TrackError(ex, properties);
                Exception = ex;
            }
        }

        /// <summary>
        /// Creates the page for vm and pushes it onto Navigation, unless the current page refuses
        /// through CanNavigateAsync.
        /// </summary>
        public async Task Push(BaseViewModel vm, bool withWaitPage = false)
        {
            X2Log.WriteDebugLine($"Ctx.Push {vm.GetType().Name} {vm}");
            Page currentPage = GetCurrentPage();
            var parameters = PageUtilities.GetNavigationParameters(NavigationMode.New, false, false);
            if (!await currentPage.CanNavigateAsync(parameters))
            {
                return;
            }

            // Display Wait Page if requested            
            Page waitPage = null;
            // With a wait page the stack goes from [A] to [A, Wait]. The new page is then inserted
            // below it as [A, P, Wait], and the wait page stays visible while the callbacks run.
            if (withWaitPage)
            {
                waitPage = new WaitPage();
                await Navigation.PushAsync(waitPage, false);
            }

            Stopwatch swCreate = Stopwatch.StartNew();
            // The page is built on the UI thread: its two-way bindings write back into the view
            // model, whose changes must not cross threads. Its cost is timed separately from the
            // push and from the callbacks.
            Page page = CreatePage(vm);
            swCreate.Stop();

            currentPage.OnNavigatedFrom(parameters);

            // Only NavigationPage instances get the system go-back behavior attached.
            if (page is NavigationPage)
            {
                page.Behaviors.Add(new NavigationPageSystemGoBackBehavior());                
            }

            Stopwatch swPush = Stopwatch.StartNew();
            if (withWaitPage)
            {
                Navigation.InsertPageBefore(page, waitPage);
            }
            else
            {
                await Navigation.PushAsync(page);
            }
            swPush.Stop();

            Stopwatch swCallback = Stopwatch.StartNew();
            try
            {
                // Errors from the new page's callbacks are logged and shown through Exception
                // rather than thrown, and the wait page is still removed afterwards.
                Exception = null;
                page.OnNavigatedTo(parameters);
                await vm.AfterNavigationAsync();
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<string, string>()
                    {
                        { "Category", "Navigation" },
                        { "NewViewModel", vm.ToString() },
                        { "NewPage", page != null ? $"{page} -> {page.Title}" : "" },
                        { "CurrentPage", currentPage!= null ? $"{currentPage} -> {currentPage.Title}" : "" }
                    };
                X2Log.TrackError(ex, properties);
                Exception = ex;
            }
            swCallback.Stop();

            // Popping the wait page without animation leaves [A, P], so P becomes visible only
            // once AfterNavigationAsync has finished.
            if (withWaitPage)
            {
                await Navigation.PopAsync(false);
            }

            // Logs the three timings separately: page creation, the push or insert, and the
            // navigation callbacks.
            X2Log.WriteDebugLine($"   Ctx.Push | Create: {swCreate.ElapsedMilliseconds} ms | Push: {swPush.ElapsedMilliseconds} ms | Post: {swCallback.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Pushes a ready-made page modally, with the modal flag set in the navigation parameters.
        /// Unlike Push, it uses no wait page and has no error handling, so exceptions reach the
        /// caller.
        /// </summary>
        public async Task PushModalAsync(Page page, bool animated)
        {
            X2Log.WriteDebugLine($"Ctx.PushModal {page.GetType().Name} {page}");
            Page currentPage = GetCurrentPage();
            var parameters = PageUtilities.GetNavigationParameters(NavigationMode.New, true, false);
            if (!await currentPage.CanNavigateAsync(parameters))
            {
                return;
            }

            currentPage.OnNavigatedFrom(parameters);

            Stopwatch swPush = Stopwatch.StartNew();
            await Navigation.PushModalAsync(page, animated);
            swPush.Stop();

            page.OnNavigatedTo(parameters);
            X2Log.WriteDebugLine($"   Ctx.PushModal | Push: {swPush.ElapsedMilliseconds} ms");
        }

        /// <summary>
        /// Reads the page type from the view model class's AssociatedViewAttribute, creates it with
        /// its parameterless constructor and binds it to the view model.
        /// </summary>
        private static Page CreatePage(object viewModel)
        {
            var attribute = Attribute.GetCustomAttribute(viewModel.GetType(), typeof(AssociatedViewAttribute)) as AssociatedViewAttribute;

            var view = (Page)Activator.CreateInstance(attribute.ViewType);
            view.BindingContext = viewModel;
            return view;            
        }

        /// <summary>
        /// Pops the top page of Navigation. Errors, including trying to pop the root, are only
        /// logged; they are not shown through Exception.
        /// </summary>
        public async Task Pop(bool animated = true)
        {
            Exception = null;
            Page currentPage = null;
            Page previousPage = null;
            try
            {
                currentPage = GetCurrentPage();
                // Throwing inside the try means an attempt to pop the root is logged and then
                // ignored.
                if (App.Current.MainPage.IsRoot(GetCurrentPage()))
                {
                    throw new Exception("Cannot Pop Application MainPage");
                }                
                var parameters = PageUtilities.GetNavigationParameters(NavigationMode.Back, false, false);
                if (!await currentPage.CanNavigateAsync(parameters))
                {
                    return;
                }

                // The page that will become visible is found before the pop, while the current
                // page is still on the stack.
                previousPage = currentPage.GetOnNavigatedToTarget(Navigation, App.Current.MainPage, false);

                var page = await Navigation.PopAsync(animated);                
                // Callbacks and destruction run only if PopAsync actually returned a page.
                if (page != null)
                {
                    currentPage.OnNavigatedFrom(parameters);
                    previousPage.OnNavigatedTo(parameters);
                    PageUtilities.DestroyPage(page);
                }
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<String, String>()
                {
                    { "Category", "Navigation" },
                    { "NewPage", previousPage !=null ? $"{previousPage} -> {previousPage.Title}" : "" },
                    { "CurrentPage", currentPage != null ? $"{currentPage} -> {currentPage.Title}" : "" }
                };
                X2Log.TrackError(ex, properties);
            }

        }

        /// <summary>
        /// Removes every page above the root in one unanimated pop, then runs the exit callbacks
        /// for the removed pages and the return callback for the root.
        /// </summary>
        public async Task PopToRoot()
        {
            Exception = null;
            List<Page> pagesToDestroy = null;
            try
            {
                Page currentPage = GetCurrentPage();
                var parameters = PageUtilities.GetNavigationParameters(NavigationMode.Back, false, true);
                if (!await currentPage.CanNavigateAsync(parameters))
                {
                    return;
                }

                // Get All Pages to be destroyed
                pagesToDestroy = Navigation.NavigationStack.ToList();
                // The stack is reversed so the top page is destroyed first. For example, [Root, A,
                // B] becomes [B, A, Root]; Root is taken off the end, so B and then A are
                // destroyed.
                pagesToDestroy.Reverse();

                // Do not include root, which is not destroyed.
                var root = pagesToDestroy.Last();
                pagesToDestroy.Remove(root);

                await Navigation.PopToRootAsync(false);

                // Destroy them all
                foreach (Page page in pagesToDestroy)
                {
                    page.OnNavigatedFrom(parameters);
                    PageUtilities.DestroyPage(page);
                }

                // The root runs OnNavigatedTo only after all popped pages have been destroyed.
                root.OnNavigatedTo(parameters);
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<String, String>()
                {
                    { "Category", "Navigation" },
                    { "PoppedPages", pagesToDestroy != null ? String.Join(", ", pagesToDestroy.Select(page =>
                    {
                        if (page == null) return null;
                        return page.ToString();
                    })) : "None" }
                };
                X2Log.TrackError(ex, properties);
            }
        }

        /// <summary>
        /// Pops down to the topmost page that matches popToPredicate, which stays on the stack.
        /// </summary>
        public async Task PopTo(Func<Page,bool> popToPredicate)
        {
            Exception = null;
            List<Page> pagesToDestroy = null;
            try
            {
                Page currentPage = GetCurrentPage();
                var parameters = PageUtilities.GetNavigationParameters(NavigationMode.Back, true, true);
                if (!await currentPage.CanNavigateAsync(parameters))
                {
                    return;
                }

                var backStack = Navigation.NavigationStack.ToList();
                backStack.Reverse();

                // For example, [Root, S, A, B] with S matching reverses to [B, A, S, Root].
                // TakeWhile gives [B, A] to destroy, and S becomes the new top.
                pagesToDestroy = backStack.TakeWhile(c => !popToPredicate.Invoke(c)).ToList();
                var newRootPage = backStack.FirstOrDefault(popToPredicate);

                // Already on the page we were supposed to pop to
                if (pagesToDestroy.Count == 0)
                {
                    return;
                }

                // Did not find the page we were supposed to pop to
                if (newRootPage == null)
                {
                    newRootPage = backStack.Last();
                }

                // Do not include root, which is not destroyed.
                pagesToDestroy.Remove(newRootPage);

                // Destroy them all
                foreach (var destroyPage in
                    pagesToDestroy)
                {
                    // Pops at least once, and again while the page being destroyed is still
                    // current, before its callbacks and destruction run.
                    do
                    {
                        await Navigation.PopAsync(false);
                    } while (this.GetCurrentPage() == destroyPage);

                    destroyPage.OnNavigatedFrom(parameters);
                    PageUtilities.DestroyPage(destroyPage);
                }

                newRootPage.OnNavigatedTo(parameters);
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<String, String>()
                {
                    { "Category", "Navigation" },
                    { "PoppedPages", pagesToDestroy != null ? String.Join(", ", pagesToDestroy.Select(page =>
                    {
                        if (page == null) return null;
                        return page.ToString();
                    })) : "None" }
                };
                X2Log.TrackError(ex, properties);
            }
        }        

        /// <summary>
        /// Pops every modal page one at a time. Each one can stop the loop through
        /// CanNavigateAsync, which leaves the remaining modals in place.
        /// </summary>
        public async Task PopAllModalAsync(bool animated = true)
        {
            Page currentPage = null;
            Page previousPage = null;
            try
            {
                if (Navigation.ModalStack.Count > 0)
                {
                    if (App.Current.MainPage.IsRoot(GetCurrentPage()))
                    {
                        throw new Exception("Cannot Pop Application MainPage");
                    }
                    var parameters = PageUtilities.GetNavigationParameters(NavigationMode.Back, true, false);
                    while (Navigation.ModalStack.Count > 0)
                    {
                        currentPage = GetCurrentPage();

                        if (!await currentPage.CanNavigateAsync(parameters))
                        {
                            return;
                        }

                        previousPage = currentPage.GetOnNavigatedToTarget(Navigation, App.Current.MainPage, true);
                        // Only the last modal pop is animated. With three modals and animated
                        // true, the first two close instantly and the third one animates.
                        var page = await Navigation.PopModalAsync(Navigation.ModalStack.Count == 1 && animated);
                        if (page != null)
                        {
                            currentPage.OnNavigatedFrom(parameters);
                            previousPage.OnNavigatedTo(parameters);
                            PageUtilities.DestroyPage(page);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<String, String>()
                {
                    { "Category", "Navigation" },
                    { "NewPage", previousPage !=null ? $"{previousPage} -> {previousPage.Title}" : "" },
                    { "CurrentPage", currentPage != null ? $"{currentPage} -> {currentPage.Title}" : "" }
                };
                X2Log.TrackError(ex, properties);
            }
        }

        /// <summary>
        /// Pops only the top modal page; it does nothing when the modal stack is empty.
        /// </summary>
        public async Task PopModalAsync(bool animated = true)
        {
            Page currentPage = null;
            Page previousPage = null;
            try
            {
                if (Navigation.ModalStack.Count > 0)
                {
                    if (App.Current.MainPage.IsRoot(GetCurrentPage()))
                    {
                        throw new Exception("Cannot Pop Application MainPage");
                    }

                    var parameters = PageUtilities.GetNavigationParameters(NavigationMode.Back, true, false);
                    currentPage = GetCurrentPage();
                    if (!await currentPage.CanNavigateAsync(parameters))
                    {
                        return;
                    }

                    previousPage = currentPage.GetOnNavigatedToTarget(Navigation, App.Current.MainPage, true);

                    var page = await Navigation.PopModalAsync(animated);
                    if (page != null)
                    {
                        currentPage.OnNavigatedFrom(parameters);
                        previousPage.OnNavigatedTo(parameters);
                        PageUtilities.DestroyPage(page);
                    }
                }
            }
            catch (Exception ex)
            {
                var properties = new Dictionary<String, String>()
                {
                    { "Category", "Navigation" },
                    { "NewPage", previousPage !=null ? $"{previousPage} -> {previousPage.Title}" : "" },
                    { "CurrentPage", currentPage != null ? $"{currentPage} -> {currentPage.Title}" : "" }
                };
                X2Log.TrackError(ex, properties);
            }
        }

        /// <summary>
        /// Created when a user is set, then disposed and cleared when User becomes null.
        /// </summary>
        public QuadaRio.ViewModels.Settings.User.UserSettingsViewModel UserSettings { get; private set; }

        /// <summary>
        /// Opens an address within a site. The path depends on whether the main screen or the login
        /// screen is root and on which site is active.
        /// </summary>
        public async Task NavigateToAddress(int siteId, string addressId)
        {
            if (Xamarin.Forms.Application.Current.MainPage?.BindingContext is MainViewModel)
            {
                // When the site is already active and its address page is showing, the address is
                // refreshed in place and no navigation happens.
                if (ActiveSite?.ID == siteId)
                {
                    // Is looking at Address page for the site. Refresh it.
                    if (GetCurrentPage().BindingContext is AddressViewModel avm && avm.Address.ID == addressId)
                    {
                        avm.Address.Update.Execute();
                        return;
                    }

                    // Pop back to site page and then navigate to the address
                    await PopTo((page) => (page.BindingContext as SiteViewModel)?.Site.ID == siteId);

                    if (GetCurrentPage().BindingContext is SiteViewModel svm2 && svm2.Site.ID == siteId)
                    {
                        var address = svm2.Site.FindAddress(addressId);
                        if (address != null)
                        {
                            svm2.PushAddress(address).FireAndForget();
                        }
                        return;
                    }
                }

                // For any other site, the address ID is kept in App.GoToAddress and the site is
                // switched. A site ID the user lacks yields ChangeSite(null).
                App.GoToAddress = addressId;

                // Change to the site we want now.
                await ChangeSite((User?.UserSites.FirstOrDefault(s => s.ID == siteId)));
            }
            else if (Root is LoginViewModel)
            {
                App.GoToSite = siteId;
                App.GoToAddress = addressId;
            }
        }

        /// <summary>
        /// Assigning the same user is a no-op. Clearing the user disposes the previous one before
        /// the field changes.
        /// </summary>
        public User User
        {
            get => _user;
            private set
            {
                if (_user == value)
                {
                    return;
                }

                if (value == null)
                {
                    _user.Dispose();
                }

                _user = value;
                OnPropertyChanged(nameof(User));

                if (_user == null)
                {
                    AppCenter.SetUserId(null);
                    
                    // The root switch to login is started but not awaited, so the setter returns
                    // before the login page is shown; UserSettings is then disposed.
                    ChangeRoot(new LoginViewModel(this)).FireAndForget();
                    
                    UserSettings?.Dispose();
                    UserSettings = null;
                }
                else
                {
                    // Logging in sets the AppCenter user ID, creates the settings view model and
                    // starts refreshing the user's sites. It then starts, without awaiting, the
                    // switch to a WaitViewModel root.
                    AppCenter.SetUserId(_user.UserName);

                    UserSettings = new UserSettingsViewModel(this);

                    User.UpdateUserSites.Execute();

                    ChangeRoot(new WaitViewModel(this, _user)).FireAndForget();                    
                }
            }
        }
        
        /// <summary>
        /// Credentials are stored only after User.Login has returned and User has been set; if
        /// Login throws, nothing is stored and the exception reaches the caller.
        /// </summary>
        public async Task AttemptLogin(string username, string password)
        {
            User = await User.Login(username, password);

            await QuadaRio.Utils.SecureStorage.SetStoredCredentials(username, password);
        }

        public ICommand ExplicitLogoutCommand { get; }
        /// <summary>
        /// Clears the stored password. The user name is kept only when keepName is true and the
        /// name differs from the literal it is compared with; otherwise the name is stored as null.
        /// </summary>
        public async Task ExplicitLogout(bool keepName = true)
        {
            await QuadaRio.Utils.SecureStorage.SetStoredCredentials(keepName && User.UserName != "DEMO_FOAB" ? User.UserName : null, null);
            await Logout();
        }

        /// <summary>
        /// Pages above the root are popped and destroyed before the user is logged out and cleared.
        /// Clearing User switches the root to login, and the active site is reset last.
        /// </summary>
        public async Task Logout()
        {
            await PopToRoot();

            User?.Logout();
            User = null;

            await ChangeSite(null);
        }

        /// <summary>
        /// Assigning null always raises a change notification, even when the site is already null;
        /// an equal non-null site is ignored.
        /// </summary>
        public Site ActiveSite
        {
            get => _site;
            private set
            {
                if (Equals(value, _site) && value != null)
                {
                    return;
                }

                _site = value;
                OnPropertyChanged(nameof(ActiveSite));
            }
        }

        /// <summary>
        /// The current MainViewModel subscribes to this event in ChangeRoot.
        /// </summary>
        public event Action<Site> ActiveSiteChanged;
        /// <summary>
        /// Activates newSite behind a temporary wait page. An equal non-null site returns early,
        /// while null always runs the full sequence.
        /// </summary>
        public async Task ChangeSite(Site newSite)
        {
            // Don't do anything if it's the same site as currently active
            if (Equals(ActiveSite, newSite) && newSite != null)
            {
                return;
            }

            X2Log.WriteLine("Ctx.ActiveSite '" + (ActiveSite?.Name ?? "null") + "' -> '" + (newSite?.Name ?? "null") + "'");            

            // Return to root
            if (GetCurrentPage().BindingContext != Root)
            {
                await PopToRoot();
            }

            #region Site Change Wait Page
            var waitPage = new WaitPage();
            await Navigation.PushAsync(waitPage, false);
            #endregion
            // RedoLogin runs only when switching away from an existing site while a user is signed
            // in.
            if (ActiveSite != null && User != null)
            {
                await User.Cloud.RedoLogin();
            }          
            
            ActiveSite = newSite;
            
            if (newSite != null && Device.RuntimePlatform != "WPF")
            {
                Preferences.Set(LastSiteKey, newSite.ID);
            }

            // Subscribers are notified after ActiveSite and the saved preference are updated,
            // while the wait page is still on top.
            ActiveSiteChanged?.Invoke(newSite);

            // Removes the wait page pushed above.
            await Pop(false);

            // Go to setting if selected site is null, but user is valid
            if (ActiveSite == null && User != null)
            {
                SettingsViewModel svm = new SettingsViewModel(this);
                var page = new QuadaRio.Views.Main.WelcomePage() { BindingContext = svm };
                await Navigation.PushAsync(page, false);
            }
        }

        /// <summary>
        /// Chooses which site to activate and passes it to ChangeSite; it does nothing while the
        /// user's update semaphore is busy.
        /// </summary>
        public async Task PickSite()
        {
            X2Log.WriteLine("Picking site...");

            if (User.UpdateSemaphore.IsBusy)
            {
                X2Log.WriteDebugLine("Don't try to pick site while user is updating.");
                return;
            }

            Site siteToPick = ActiveSite;

            // The current site survives only if it is still in the user's sites; a null ActiveSite
            // also ends up as null here.
            if (!User.UserSites.Contains(siteToPick))
            {
                siteToPick = null;
            }

            // A pending App.GoToSite takes precedence and is consumed; 0 counts as unset. For
            // example, with GoToSite 7 and site 7 in the list, site 7 is picked and GoToSite
            // becomes null.
            if (App.GoToSite != null && App.GoToSite != default(int))
            {
                X2Log.WriteLine($"GoToSite = {App.GoToSite}");
                siteToPick = User.UserSites.FirstOrDefault(s => s.ID == App.GoToSite) ?? siteToPick;
                App.GoToSite = null;
            }            
            else if (Device.RuntimePlatform != "WPF" && Preferences.ContainsKey(LastSiteKey))
            {
                var lastId = Preferences.Get(LastSiteKey, 0);
                X2Log.WriteLine($"LastSiteKey = {lastId}");
                siteToPick = User.UserSites.FirstOrDefault(s => s.ID == lastId) ?? siteToPick;
            }
            

            if (siteToPick == null)
            {
                // As a last resort the first of the user's sites is picked; with no sites,
                // ChangeSite(null) leads to the welcome page.
                siteToPick = User.UserSites.FirstOrDefault();
            }

            await this.ChangeSite(siteToPick);
        }
    }
}
