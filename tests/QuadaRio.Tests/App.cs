// Drives the app as a user would: the cloud stand-in on a free port, the phone booted once with the
// Android head, then pages, entries, buttons and dialogs found and used on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Android.Host;
using CloudServer.State;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadaRio.Tests
{
    public static class App
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        static WebApplication cloud;

        public static Store Store => CloudServer.Program.StoreOf(cloud);

        // Starts the cloud and the phone once for the whole run; the app's data folder is a new one.
        public static void Boot()
        {
            if (cloud != null)
                return;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            cloud = CloudServer.Program.Build(new[] { "--urls", $"http://127.0.0.1:{port}" });
            cloud.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("QUADARIO_CLOUD_URL", $"http://127.0.0.1:{port}{CloudServer.Program.ApiPath}");
            Environment.SetEnvironmentVariable("QUADARIO_DATA_DIR", Directory.CreateTempSubdirectory("quadario-test").FullName);
            Phone.Boot(typeof(QuadaRio.Droid.MainActivity).Assembly);
        }

        public static QuadaRio.App Quadario => Phone.Invoke(() => QuadaRio.App.Current);

        // The app started from the launcher and shown at its login screen; a signed-in user is signed out
        // the way the app signs out (the stored password is forgotten).
        public static Views.BeforeLogin.LoginView SignedOut()
        {
            Boot();
            if (Phone.TopActivity == null)
                Phone.Launch();
            WaitFor(() => QuadaRio.App.Current?.Context != null, "the app");
            var user = Phone.Invoke(() => QuadaRio.App.Current.Context.User);
            if (user != null)
            {
                var sites = Phone.Invoke(() => user.UserSites.ToList());
                Run(() => QuadaRio.App.Current.Context.ExplicitLogout());
                // The signed-out user's loads end (cancelled) before the test's first tap, as they would before a person's.
                WaitFor(() => user.UpdateSemaphore.IsFree && sites.All(s => s.UpdateSemaphore.IsFree), "the signed-out user's loads to end");
            }
            // Every test begins in the phone's own language, whatever an earlier one chose.
            if (Phone.Invoke(() => Utils.Languages.GetLanguageName()) != "System")
                Phone.Invoke(() => Utils.Languages.SetLanguage("System"));
            // A page or dialog that an earlier test left open: the app is started anew, as after a swipe away.
            if (Phone.OpenDialogs.Count > 0 || !Phone.WaitUntil(() => Shown<Views.BeforeLogin.LoginView>() != null, TimeSpan.FromSeconds(5)))
                Phone.Restart();
            return WaitForPage<Views.BeforeLogin.LoginView>();
        }

        public static Views.Main.MainView SignIn(string user, string password)
        {
            SignedOut();
            Type("UserName", user);
            Type("Password", password);
            Tap("Login");
            return WaitForPage<Views.Main.MainView>();
        }

        // Runs an async call of the app's own code on its main thread and waits for it.
        public static T Run<T>(Func<Task<T>> call)
        {
            Boot();
            return Phone.Invoke(call).GetAwaiter().GetResult();
        }

        public static void Run(Func<Task> call) => Run(async () => { await call(); return 0; });

        public static Page Page => Screen.CurrentPage;

        public static void WaitFor(Func<bool> condition, string what)
        {
            if (!Phone.WaitUntil(condition, Timeout))
                throw new TimeoutException($"Waited for {what}; screen: {Phone.Invoke(() => Page?.GetType().Name)}, last lines: {string.Join(" | ", Phone.Lines.TakeLast(5))}");
        }

        // The page of that type on the way from the main page to the page the user sees.
        public static T Shown<T>() where T : Page => Phone.Invoke(() =>
        {
            Page page = Screen.Application?.MainPage?.Navigation.ModalStack.LastOrDefault() ?? Screen.Application?.MainPage;
            while (page != null && !(page is T))
                page = page is NavigationPage n ? n.CurrentPage : page is FlyoutPage f ? f.Detail : null;
            return (T)page;
        });

        public static T WaitForPage<T>() where T : Page
        {
            WaitFor(() => Shown<T>() != null, typeof(T).Name);
            return Shown<T>();
        }

        // The views of the current page whose property is bound to the path (e.g. Entry.Text to "UserName").
        static IEnumerable<T> Bound<T>(BindableProperty property, string path) where T : Element =>
            Page.Descendants().OfType<T>().Where(v => BindingPath(v, property) == path);

        static readonly MethodInfo getContext = typeof(BindableObject).GetMethod("GetContext", BindingFlags.Instance | BindingFlags.NonPublic);

        static string BindingPath(BindableObject o, BindableProperty property)
        {
            var context = getContext.Invoke(o, new object[] { property });
            var binding = context?.GetType().GetField("Binding")?.GetValue(context);
            if (binding is Binding plain)
                return plain.Path;
            // XamlC compiles bindings into TypedBinding, which keeps the path as its handlers' names.
            var handlers = binding?.GetType().GetField("_handlers", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(binding) as Array;
            return handlers == null ? null : string.Join(".", handlers.Cast<object>().Where(h => h != null)
                .Select(h => h.GetType().GetProperty("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(h)
                    ?? h.GetType().GetField("PropertyName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(h)));
        }

        public static void Type(string path, string text) => Phone.Invoke(() =>
        {
            var entry = Bound<InputView>(InputView.TextProperty, path).First();
            entry.Text = text;
        });

        // Taps the button whose Command is bound to the path, as a user would (Clicked, then the command).
        public static void Tap(string commandPath)
        {
            WaitFor(() => Bound<Button>(Button.CommandProperty, commandPath).Any(b => b.IsEnabled), $"button {commandPath}");
            Phone.Invoke(() => ((IButtonController)Bound<Button>(Button.CommandProperty, commandPath).First(b => b.IsEnabled)).SendClicked());
        }

        public static Dialog WaitForDialog(string title = null)
        {
            WaitFor(() => Phone.OpenDialogs.Any(d => title == null || d.Title == title), $"dialog {title}");
            return Phone.OpenDialogs.Last(d => title == null || d.Title == title);
        }

        // The pages the user sees: the current one and the flyout menu while it is open.
        static IEnumerable<Element> ShownViews() =>
            (Screen.Application?.MainPage is FlyoutPage f && f.IsPresented ? new Element[] { Page, f.Flyout } : new Element[] { Page })
                .SelectMany(p => p.Descendants().Prepend(p));

        // The settings row (SettingBlock) with that title on the shown pages.
        public static Controls.SettingBlock Row(string title) =>
            Phone.Invoke(() => ShownViews().OfType<Controls.SettingBlock>().FirstOrDefault(b => b.Title == title));

        // Taps the text a user sees (a label, a row's title): the nearest view around it that takes taps.
        public static void TapText(string text)
        {
            View Target() => ShownViews().OfType<Label>().Where(l => l.Text == text)
                .Select(l => { Element e = l; while (e != null && !(e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any())) e = e.Parent; return e as View; })
                .FirstOrDefault(v => v != null);
            WaitFor(() => Target() != null, $"\"{text}\" to tap");
            Phone.Invoke(() => { var v = Target(); v.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(v); });
        }

        // Taps the toolbar item of the current page whose Command is bound to the path.
        public static void TapToolbar(string commandPath)
        {
            ToolbarItem Item() => Page.ToolbarItems.FirstOrDefault(t => BindingPath(t, MenuItem.CommandProperty) == commandPath);
            WaitFor(() => Item() != null, $"toolbar {commandPath}");
            Phone.Invoke(() => ((IMenuItemController)Item()).Activate());
        }

        // Taps the shown button with that text (e.g. a dialog page's OK).
        public static void TapButton(string text)
        {
            WaitFor(() => ShownViews().OfType<Button>().Any(b => b.Text == text && b.IsEnabled), $"button \"{text}\"");
            Phone.Invoke(() => ((IButtonController)ShownViews().OfType<Button>().First(b => b.Text == text && b.IsEnabled)).SendClicked());
        }

        // Flips the switch whose IsToggled is bound to the path, as a user would.
        public static void Toggle(string path, bool on) =>
            Phone.Invoke(() => Bound<Switch>(Switch.IsToggledProperty, path).First().IsToggled = on);

        // (more driving helpers go above this line)
    }
}
