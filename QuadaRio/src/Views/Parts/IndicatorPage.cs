/*
 * Modal page that shows an optional text while work runs, opened with Show and closed with
 * Dismiss. A manual-reset event tied to appearing and disappearing lets WaitDismissal finish once
 * the page leaves the screen. CanNavigate lets new navigations through but otherwise closes this
 * page and refuses the request.
 */
using System.Threading;
using System.Threading.Tasks;
using QuadaRio.Controls;
using QuadaRio.Resources;
using QuadaRio.Utils.Extensions;
using QuadaRio.Utils.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using X2ActivityIndicator = QuadaRio.Controls.X2ActivityIndicator;

// ReSharper disable AssignNullToNotNullAttribute
namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IndicatorPage : X2ContentPage, IConfirmNavigation
    {
        #region Fields

        /// <summary>
        /// Backing store for Text, which Show fills in and which the debug log lines append.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(IndicatorPage));

        /// <summary>
        /// Set by Dismiss so that later CanNavigate calls allow navigation instead of starting
        /// another dismissal.
        /// </summary>
        private bool _dismissed;

        /// <summary>
        /// Starts unsignaled; OnAppearing resets it and OnDisappearing sets it, so waiters are
        /// released only after the page has disappeared.
        /// </summary>
        private readonly ManualResetEvent _waitPrimitive = new ManualResetEvent(false);

        #endregion

        #region Startup

        public IndicatorPage()
        {
            InitializeComponent();
        }

        #endregion

        #region Interface

        public string Text
        {
            get => (string) GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _waitPrimitive.Reset();
            X2Log.WriteDebugLine("IndicatorPage appeared. " + Text);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _waitPrimitive.Set();
            X2Log.WriteDebugLine("IndicatorPage disappeared. " + Text);
        }

        public async Task WaitDismissal()
        {
            // WaitOne blocks, so it runs on a thread-pool thread; if the page has already
            // disappeared it returns at once.
            await Task.Run(() => _waitPrimitive.WaitOne());
        }

        public async Task Dismiss()
        {
            _dismissed = true;
            await App.Current.Context.PopModalAsync(false);
        }

        public static async Task<IndicatorPage> Show(string text = null)
        {
            var page = new IndicatorPage
            {
                Text = text
            };

            await App.Current.Context.PushModalAsync(page, false);
            return page;
        }

        public bool CanNavigate(NavigationParameters parameters)
        {
            if (parameters.GetNavigationMode() == NavigationMode.New || _dismissed)
            {
                return true;
            }

            // Not awaited because CanNavigate must answer synchronously; the pop is started and
            // this navigation is refused.
            Dismiss().FireAndForget();
            return false;
        }

        #endregion
    }
}
