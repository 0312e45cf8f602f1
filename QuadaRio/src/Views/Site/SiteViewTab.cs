/*
 * A tab button made of an icon glyph and a caption, where the caption is hidden while ShowDetails
 * is false and a tap raises Clicked with the tab. The tab watches its Page view's PropertyChanged.
 * When the page's attached Selected value changes, it switches both labels between the
 * PrimaryTextAccent and SecondaryText theme colours. CanShowDetails lets a caller decide from a
 * width whether the caption fits.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace QuadaRio.Views.Site
{
    /// <summary>
    /// A tab of the site view: an icon, with the text under it while ShowDetails is on. Tapping it
    /// raises Clicked. SiteView marks the page shown with the attached Selected flag, and the tab of
    /// that page is highlighted.
    /// </summary>
    public class SiteViewTab : ContentView
    {
        /// <summary>
        /// This is attached to the page view, not the tab. The page's PropertyChanged carries this
        /// name, which is what Page_PropertyChanged listens for.
        /// </summary>
        public static readonly BindableProperty SelectedProperty =
            BindableProperty.CreateAttached("Selected", typeof(bool), typeof(SiteViewTab), false);

        public static bool GetSelected(BindableObject view) => (bool)view.GetValue(SelectedProperty);

        public static void SetSelected(BindableObject view, bool value) => view.SetValue(SelectedProperty, value);

        /// <summary>
        /// Changing Page moves the listener from the old view to the new one and recolours the tab
        /// at once.
        /// </summary>
        public static readonly BindableProperty PageProperty =
            BindableProperty.Create(nameof(Page), typeof(View), typeof(SiteViewTab), null, propertyChanged: PageChanged);

        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(SiteViewTab), null);

        public static readonly BindableProperty IconProperty =
            BindableProperty.Create(nameof(Icon), typeof(string), typeof(SiteViewTab), null);

        public static readonly BindableProperty ShowDetailsProperty =
            BindableProperty.Create(nameof(ShowDetails), typeof(bool), typeof(SiteViewTab), true);

        public View Page
        {
            get => (View)GetValue(PageProperty);
            set => SetValue(PageProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool ShowDetails
        {
            get => (bool)GetValue(ShowDetailsProperty);
            set => SetValue(ShowDetailsProperty, value);
        }

        public event Action<SiteViewTab> Clicked;

        /// <summary>
        /// The icon keeps a fixed size of 20, while the caption takes the theme's small size.
        /// </summary>
        readonly Label icon = new Label { HorizontalTextAlignment = TextAlignment.Center, FontSize = 20 };
        readonly Label text = new Label { HorizontalTextAlignment = TextAlignment.Center, LineBreakMode = LineBreakMode.NoWrap };

        public SiteViewTab()
        {
            icon.SetDynamicResource(Label.FontFamilyProperty, "FASolid");
            icon.SetBinding(Label.TextProperty, new Binding(nameof(Icon), source: this));
            text.SetDynamicResource(Label.FontSizeProperty, "SmallFontSize");
            text.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));
            text.SetBinding(IsVisibleProperty, new Binding(nameof(ShowDetails), source: this));

            Content = new StackLayout { Spacing = 2, Padding = new Thickness(2, 5), Children = { icon, text } };

            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => Clicked?.Invoke(this);
            GestureRecognizers.Add(tap);
            // No page is set yet, so the tab starts in SecondaryText.
            UpdateHighlight();
        }

        /// <summary>
        /// True when the text fits in a tab of the given width.
        /// </summary>
        public bool CanShowDetails(double width, double height)
        {
            // Measures the caption with no limits, then adds the tab's own horizontal padding plus
            // 4, and ignores the height. For example, a 60-wide caption with no padding needs a
            // width of at least 64.
            return text.Measure(double.PositiveInfinity, double.PositiveInfinity).Request.Width + Padding.HorizontalThickness + 4 <= width;
        }

        static void PageChanged(BindableObject obj, object oldValue, object newValue)
        {
            var tab = (SiteViewTab)obj;
            // Unhooking the old page keeps a replaced page from recolouring this tab.
            if (oldValue is View oldPage)
                oldPage.PropertyChanged -= tab.Page_PropertyChanged;
            if (newValue is View newPage)
                newPage.PropertyChanged += tab.Page_PropertyChanged;
            tab.UpdateHighlight();
        }

        void Page_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == SelectedProperty.PropertyName)
                UpdateHighlight();
        }

        void UpdateHighlight()
        {
            // With no page, or an unselected one, the tab uses SecondaryText.
            var key = Page != null && GetSelected(Page) ? "PrimaryTextAccent" : "SecondaryText";
            icon.SetDynamicResource(Label.TextColorProperty, key);
            text.SetDynamicResource(Label.TextColorProperty, key);
        }
    }
}
