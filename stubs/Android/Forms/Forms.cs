// Stand-in for Xamarin.Forms.Platform.Android's start-up (Xamarin.Forms.Forms.Init) and the
// platform services it gives Forms: the main thread and its timers, named font sizes, the
// screen's size, text measuring, and the system styles.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Host;
using Android.OS;
using AndroidX.AppCompat.App;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; internal set; }

        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized)
                return;
            Device.PlatformServices = new AndroidPlatformServices();
            // A new process: Forms' animation ticker is made again on this main thread.
            Ticker.SetDefault(null);
            Device.Info = new AndroidDeviceInfo();
            // The idiom is always Phone here, whereas Forms on Android chooses Phone or Tablet
            // from the screen's smallest width.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Internals.Registrar.Registered.Register(typeof(Entry), typeof(EntryRenderer));
            Internals.Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }
    }

    sealed class AndroidDeviceInfo : Internals.DeviceInfo
    {
        /// <summary>
        /// The screen metrics are fixed in this stub at 1080 x 2340 px and density 2.625, which
        /// gives about 411 x 891 units; Forms on Android reads these from the device's display.
        /// </summary>
        public const double Density = 2.625;

        public override Size PixelScreenSize => new Size(1080, 2340);

        public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / Density, PixelScreenSize.Height / Density);

        public override double ScalingFactor => Density;
    }

    sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary
        {
            [Device.Styles.TitleStyleKey] = LabelStyle(24),
            [Device.Styles.SubtitleStyleKey] = LabelStyle(16),
            [Device.Styles.BodyStyleKey] = LabelStyle(14),
            [Device.Styles.CaptionStyleKey] = LabelStyle(12),
            [Device.Styles.ListItemTextStyleKey] = LabelStyle(16),
            [Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14),
        };

        static Style LabelStyle(double size) => new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
    }

    sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();
        readonly Handler main = new Handler(Looper.MainLooper);

        public bool IsInvokeRequired => Looper.MyLooper() != Looper.MainLooper;

        public OSAppTheme RequestedTheme => AppCompatDelegate.DefaultNightMode switch
        {
            AppCompatDelegate.ModeNightYes => OSAppTheme.Dark,
            AppCompatDelegate.ModeNightNo => OSAppTheme.Light,
            _ => Phone.DarkMode ? OSAppTheme.Dark : OSAppTheme.Light,
        };

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => main.Post(action);

        public Ticker CreateTicker() => new LooperTicker(main);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));

        // Android's text sizes (sp), which are Forms' units on Android.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Caption => 12,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            _ => typeof(Button).IsAssignableFrom(targetElementType) || typeof(Label).IsAssignableFrom(targetElementType) ? 14 : 18,
        };

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false) : null;
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new AppStorage();

        /// <summary>
        /// Only prints the link, whereas Forms on Android opens it with a view intent.
        /// </summary>
        public void OpenUriAction(Uri uri) => Phone.Print($"Browser: {uri}");

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            var ms = (long)interval.TotalMilliseconds;
            void Tick()
            {
                if (callback())
                    main.PostDelayed(Tick, ms);
            }
            main.PostDelayed(Tick, ms);
        }

        public void QuitApplication() => Phone.TopActivity?.FinishAffinity();

        // No native views measure here, so text is measured at an average glyph width of half
        // the font size and a line height of 1.2 times it; other controls take Android's sizes.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var fontSize = (view as IFontElement)?.FontSize is double f && f > 0 ? f : 14;
            var text = view switch
            {
                Label l => l.FormattedText?.ToString() ?? l.Text,
                Button b => b.Text,
                Entry e => string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text,
                Editor e => e.Text,
                _ => null,
            };
            Size size;
            if (view is Entry || view is Editor || view is Picker || view is DatePicker || view is TimePicker || view is SearchBar)
                size = new Size(Math.Max(100, (text?.Length ?? 0) * fontSize * 0.5), 48);
            else if (view is Switch || view is CheckBox)
                size = new Size(48, 48);
            else if (text != null)
            {
                var width = text.Length * fontSize * 0.5 + (view is Button ? 32 : 0);
                var lines = 1.0;
                if (!double.IsInfinity(widthConstraint) && widthConstraint > 0 && width > widthConstraint && !(view is Button))
                {
                    lines = Math.Ceiling(width / widthConstraint);
                    width = widthConstraint;
                }
                size = new Size(width, Math.Max(view is Button ? 48 : 0, lines * fontSize * 1.2));
            }
            else
                size = new Size(40, 40);
            return new SizeRequest(size, new Size(Math.Min(size.Width, 40), Math.Min(size.Height, 40)));
        }

        sealed class LooperTicker : Ticker
        {
            readonly Handler main;
            int run;

            public LooperTicker(Handler main) => this.main = main;

            /// <summary>
            /// Frames come from a 16 ms Handler delay here, not from the display's frame timing
            /// that Forms on Android uses. Each EnableTimer bumps run, so an older loop stops at
            /// its next tick.
            /// </summary>
            protected override void EnableTimer()
            {
                var token = ++run;
                void Tick()
                {
                    if (token != run)
                        return;
                    SendSignals();
                    main.PostDelayed(Tick, 16);
                }
                main.PostDelayed(Tick, 16);
            }

            protected override void DisableTimer() => run++;
        }

        // The app's private files folder, for Forms' caches.
        sealed class AppStorage : IIsolatedStorageFile
        {
            /// <summary>
            /// The store sits in the system temp folder, whereas Forms on Android uses the app's
            /// own isolated storage.
            /// </summary>
            static readonly string root = Path.Combine(Path.GetTempPath(), "quadario-forms-store");

            static string Full(string path) => Path.Combine(root, path);

            public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
