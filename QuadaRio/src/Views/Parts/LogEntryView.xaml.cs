/*
 * Displays one LogEntry: the constructor loads the compiled XAML layout, and four bindable
 * properties let a parent bind the entry and toggle the address, date and indicator options.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.API;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogEntryView : ContentView
    {
        /// <summary>
        /// Each registered name matches its wrapper property so XAML bindings resolve; by default
        /// the address is shown, the date hidden and the indicator enabled.
        /// </summary>
        public static readonly BindableProperty ShowAddressProperty = BindableProperty.Create("ShowAddress", typeof(bool), typeof(LogEntryView), true, BindingMode.OneWay);
        public static readonly BindableProperty ShowDateProperty = BindableProperty.Create("ShowDate", typeof(bool), typeof(LogEntryView), false, BindingMode.OneWay);
        public static readonly BindableProperty EnableIndicatorProperty = BindableProperty.Create("EnableIndicator", typeof(bool), typeof(LogEntryView), true, BindingMode.OneWay);
        /// <summary>
        /// Entry stays null until a binding or caller sets it.
        /// </summary>
        public static readonly BindableProperty EntryProperty = BindableProperty.Create("Entry", typeof(LogEntry), typeof(LogEntryView), null, BindingMode.OneWay);


        public LogEntryView ()
        {
            // Creates the XAML-defined elements, so it must run before any of them is used.
            InitializeComponent ();
		}

        public bool ShowAddress
        {
            // Bindings set the BindableProperty directly and skip these setters, so the wrappers
            // should keep no extra logic.
            get { return (bool)GetValue(ShowAddressProperty); }
            set { SetValue(ShowAddressProperty, value); }
        }
        public bool ShowDate
        {
            get { return (bool)GetValue(ShowDateProperty); }
            set { SetValue(ShowDateProperty, value); }
        }
        public bool EnableIndicator
        {
            get { return (bool)GetValue(EnableIndicatorProperty); }
            set { SetValue(EnableIndicatorProperty, value); }
        }
        public LogEntry Entry
        {
            get { return (LogEntry)GetValue(EntryProperty); }
            set { SetValue(EntryProperty, value); }
        }
    }

}
