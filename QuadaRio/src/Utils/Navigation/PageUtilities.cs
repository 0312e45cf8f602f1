using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.Utils.Navigation
{
    /// <summary>
    /// Navigation hooks for pages and their view models. Container pages (NavigationPage,
    /// FlyoutPage, TabbedPage) pass each call on to the page they show; a view model shared with
    /// the parent page is called only once.
    /// </summary>
    public static class PageUtilities
    {
        /// <summary>
        /// Pages popped by their NavigationPage whose pop Context has not handled (yet).
        /// </summary>
        private static readonly HashSet<Page> systemPops = new HashSet<Page>();

        public static NavigationParameters GetNavigationParameters(NavigationMode mode, bool modal, bool toRoot)
        {
            return new NavigationParameters
            {
                { "__NavigationMode", mode },
                { "__ModelNavigation", modal },
                { "__ToRoot", toRoot }
            };
        }

        public static bool CanNavigate(Page page, NavigationMode mode, bool modal)
        {
            return CanNavigate(page, null, GetNavigationParameters(mode, modal, false));
        }

        public static Task<bool> CanNavigateAsync(this Page page, NavigationParameters parameters)
        {
            return Task.FromResult(CanNavigate(page, null, parameters));
        }

        private static bool CanNavigate(Page page, object parentContext, NavigationParameters parameters)
        {
            if (page == null)
            {
                return true;
            }

            // The page is asked before its view model, so a refusal by the page has no side
            // effects in the view model.
            if (page is IConfirmNavigation confirmPage && !confirmPage.CanNavigate(parameters))
            {
                return false;
            }

            if (page.BindingContext != parentContext && page.BindingContext is IConfirmNavigation confirmVm && !confirmVm.CanNavigate(parameters))
            {
                return false;
            }

            return CanNavigate(GetChildPage(page), page.BindingContext, parameters);
        }

        public static void OnNavigatedFrom(this Page page, NavigationParameters parameters)
        {
            if (page != null)
            {
                systemPops.Remove(page);
            }
            Invoke<INavigationAware>(page, null, aware => aware.OnNavigatedFrom(parameters));
        }

        public static void OnNavigatedTo(this Page page, NavigationParameters parameters)
        {
            Invoke<INavigationAware>(page, null, aware => aware.OnNavigatedTo(parameters));
        }

        private static void Invoke<T>(Page page, object parentContext, Action<T> action) where T : class
        {
            if (page == null)
            {
                return;
            }

            if (page is T pageTarget)
            {
                action(pageTarget);
            }

            if (page.BindingContext != parentContext && page.BindingContext is T vmTarget)
            {
                action(vmTarget);
            }

            Invoke(GetChildPage(page), page.BindingContext, action);
        }

        /// <summary>
        /// The page a container shows: the top of a NavigationPage, the detail of a FlyoutPage,
        /// the selected tab; null for other pages.
        /// </summary>
        private static Page GetChildPage(Page page)
        {
            return page is FlyoutPage flyout ? flyout.Detail : (page as IPageContainer<Page>)?.CurrentPage;
        }

        private static Page GetInnermostPage(Page page)
        {
            while (GetChildPage(page) is Page child)
            {
                page = child;
            }
            return page;
        }

        /// <summary>
        /// The page the user sees: the top modal page if there is one, else the page shown by
        /// <paramref name="main"/>.
        /// </summary>
        public static Page GetCurrentPage(this Page main)
        {
            if (main == null)
            {
                return null;
            }
            return GetInnermostPage(main.Navigation.ModalStack.LastOrDefault() ?? main);
        }

        /// <summary>
        /// True when <paramref name="p"/> is <paramref name="main"/> or the bottom page of the
        /// navigation stack that main shows, i.e. a page that cannot be popped.
        /// </summary>
        public static bool IsRoot(this Page main, Page p)
        {
            if (main == null || p == null)
            {
                return false;
            }
            if (main == p)
            {
                return true;
            }
            switch (main)
            {
                case NavigationPage navigationPage:
                    return navigationPage.RootPage.IsRoot(p);
                case FlyoutPage flyout:
                    return flyout.Detail.IsRoot(p);
                case IPageContainer<Page> container:
                    return container.CurrentPage.IsRoot(p);
            }
            return false;
        }

        /// <summary>
        /// The page that is shown once <paramref name="current"/> has been popped.
        /// </summary>
        public static Page GetOnNavigatedToTarget(this Page current, INavigation navigation, Page main, bool modal)
        {
            if (modal)
            {
                var modalStack = navigation.ModalStack;
                return GetInnermostPage(modalStack.Count > 1 ? modalStack[modalStack.Count - 2] : main);
            }

            var stack = navigation.NavigationStack;
            return GetInnermostPage(stack.Count > 1 ? stack[stack.Count - 2] : main);
        }

        /// <summary>
        /// Makes system back on a NavigationPage run the navigation callbacks, and returns the
        /// navigation that Push and Pop use: for a FlyoutPage, that of its detail.
        /// </summary>
        public static INavigation AttachBehaviorsAndReturnNavigation(this Page page)
        {
            switch (page)
            {
                case FlyoutPage flyout:
                    return flyout.Detail.AttachBehaviorsAndReturnNavigation();
                case NavigationPage navigationPage:
                    if (!navigationPage.Behaviors.OfType<NavigationPageSystemGoBackBehavior>().Any())
                    {
                        navigationPage.Behaviors.Add(new NavigationPageSystemGoBackBehavior());
                    }
                    return navigationPage.Navigation;
            }
            return page.Navigation;
        }

        public static void DestroyPage(Page page)
        {
            if (page != null)
            {
                systemPops.Remove(page);
            }
            DestroyPage(page, null);
        }

        private static void DestroyPage(Page page, object parentContext)
        {
            // A page kept by its owner for later pushes is destroyed by that owner.
            if (page == null || page is INavigateViewManualDestruction)
            {
                return;
            }

            switch (page)
            {
                case FlyoutPage flyout:
                    DestroyPage(flyout.Flyout, page.BindingContext);
                    DestroyPage(flyout.Detail, page.BindingContext);
                    break;
                case NavigationPage navigationPage:
                    foreach (var child in navigationPage.Navigation.NavigationStack.Reverse().ToList())
                    {
                        DestroyPage(child, page.BindingContext);
                    }
                    navigationPage.Behaviors.Clear();
                    break;
                case MultiPage<Page> multiPage:
                    foreach (var child in multiPage.Children.ToList())
                    {
                        DestroyPage(child, page.BindingContext);
                    }
                    break;
            }

            (page as IDestructible)?.Destroy();

            var context = page.BindingContext;
            if (context != parentContext)
            {
                (context as IDestructible)?.Destroy();
                if (context is BaseViewModel viewModel && viewModel.DisposeOnNavigation)
                {
                    viewModel.Dispose();
                }
            }
        }

        /// <summary>
        /// Destroys the modal pages taken from <paramref name="page"/>'s modal stack, then the
        /// page itself.
        /// </summary>
        public static void DestroyWithModalStack(this Page page, IList<Page> modalStack)
        {
            if (modalStack != null)
            {
                foreach (var modal in modalStack.Reverse())
                {
                    DestroyPage(modal);
                }
            }
            DestroyPage(page);
        }

        /// <summary>
        /// Called when a NavigationPage popped <paramref name="previous"/>. Context's own pops
        /// run the callbacks and destroy the page themselves right after the pop; only a pop that
        /// Context has not handled by then (system back, a direct PopAsync) is handled here.
        /// </summary>
        public static void HandleSystemGoBack(Page previous, Page current)
        {
            if (previous == null)
            {
                return;
            }

            systemPops.Add(previous);
            Device.BeginInvokeOnMainThread(() =>
            {
                if (!systemPops.Remove(previous))
                {
                    return;
                }

                var parameters = GetNavigationParameters(NavigationMode.Back, false, false);
                previous.OnNavigatedFrom(parameters);
                current.OnNavigatedTo(parameters);
                DestroyPage(previous);
            });
        }
    }
}
