// The Forms platform's screen in this stand-in: it shows the Application's MainPage (or the top
// modal page) and the page that page shows, enables every element it shows and gives it its
// renderer, lays the page out at the phone's size, sends Appearing / Disappearing, and prints each
// screen change. Forms' alerts, action sheets and prompts open as dialogs (Phone.OpenDialogs) and
// stay open until answered.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Android.Host
{
    public static class Screen
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();
        static readonly object subscriber = new object();
        static Xamarin.Forms.Application app;
        static FormsAppCompatActivity activity;
        static List<Page> shown = new List<Page>();
        static bool listening;
        static Looper idleOn;

        public static Xamarin.Forms.Application Application => app;

        // The page the user sees (the innermost page shown); null while no app is shown.
        public static Page CurrentPage => Phone.Invoke(() => Chain().LastOrDefault());

        public static IVisualElementRenderer GetRenderer(VisualElement element) =>
            renderers.TryGetValue(element, out var renderer) ? renderer : null;

        internal static void Show(Xamarin.Forms.Application application, FormsAppCompatActivity owner)
        {
            if (app != application)
            {
                if (app != null)
                    app.DescendantAdded -= OnDescendantAdded;
                app = application;
                app.DescendantAdded += OnDescendantAdded;
                shown = new List<Page>();
            }
            activity = owner;
            if (!listening)
            {
                listening = true;
                Listen();
            }
            if (idleOn != Looper.MainLooper)
            {
                idleOn = Looper.MainLooper;
                idleOn.Idle += Refresh;
            }
            Enable(app);
            Refresh();
        }

        // The app's process has ended: nothing of it is shown.
        internal static void Reset()
        {
            if (app != null)
                app.DescendantAdded -= OnDescendantAdded;
            app = null;
            activity = null;
            shown = new List<Page>();
        }

        internal static void Hide(FormsAppCompatActivity owner)
        {
            if (activity == owner)
                activity = null;
        }

        // Back goes to the top page first; a modal page it does not handle is closed.
        internal static bool SendBack()
        {
            var main = app?.MainPage;
            if (main == null)
                return false;
            var modal = main.Navigation.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    main.Navigation.PopModalAsync();
                return true;
            }
            return main.SendBackButtonPressed();
        }

        static void Listen()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (_, a) =>
                Phone.OpenDialog(new Dialog("Alert", a.Title, a.Message, new[] { a.Accept, a.Cancel }, (button, _) => a.SetResult(button == a.Accept))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (_, a) =>
                Phone.OpenDialog(new Dialog("Action sheet", a.Title, null, new[] { a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()).Append(a.Cancel), (button, _) => a.SetResult(button))));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (_, a) =>
                Phone.OpenDialog(new Dialog("Prompt", a.Title, a.Message, new[] { a.Accept, a.Cancel }, (button, text) => a.SetResult(button == a.Accept ? text ?? a.InitialValue : null))));
        }

        static void OnDescendantAdded(object sender, ElementEventArgs e) => Enable(e.Element);

        // What a renderer's creation does for an element: the element now has a native view.
        static void Enable(Element element)
        {
            if (element is VisualElement visual && !visual.IsPlatformEnabled)
            {
                if (activity != null && Registrar.Registered.GetHandlerForObject<IRegisterable>(visual, activity) is IVisualElementRenderer renderer)
                {
                    renderers.AddOrUpdate(visual, renderer);
                    renderer.SetElement(visual);
                }
                visual.IsPlatformEnabled = true;
            }
            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
                Enable(child);
        }

        static List<Page> Chain()
        {
            var chain = new List<Page>();
            var page = app?.MainPage?.Navigation.ModalStack.LastOrDefault() ?? app?.MainPage;
            while (page != null && !chain.Contains(page))
            {
                chain.Add(page);
                page = page is FlyoutPage flyout ? flyout.Detail : (page as IPageContainer<Page>)?.CurrentPage;
            }
            return chain;
        }

        static void Refresh()
        {
            if (app == null)
                return;
            var chain = Chain();
            if (chain.SequenceEqual(shown))
                return;
            var old = shown;
            shown = chain;
            foreach (var page in Enumerable.Reverse(old).Where(p => !chain.Contains(p)))
                page.SendDisappearing();
            var size = Device.Info.ScaledScreenSize;
            foreach (var page in chain)
            {
                Enable(page);
                if (page.Width <= 0 || page.Height <= 0)
                    page.Layout(new Rectangle(0, 0, size.Width, size.Height));
            }
            foreach (var page in chain.Where(p => !old.Contains(p)))
                page.SendAppearing();
            var leaf = chain.LastOrDefault();
            Phone.Print(leaf == null ? "Screen: (empty)" : $"Screen: {leaf.GetType().Name}{(string.IsNullOrEmpty(leaf.Title) ? "" : " \"" + leaf.Title + "\"")}");
        }
    }
}
