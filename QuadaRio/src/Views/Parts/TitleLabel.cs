/*
 * Lays out a horizontal row of three labels: a back glyph shown only while ShowBackButton is true,
 * the bold text filling the middle, and an extra icon glyph shown only when ExtraIcon is
 * non-empty. All three labels bind their colour and size to this control's Color and FontSize,
 * which follow the theme's PrimaryText and MediumFontSize resources. Tapping the back glyph raises
 * BackButtonTapped.
 */
using System;
using Xamarin.Forms;

namespace QuadaRio.Views.Parts
{
    /// <summary>
    /// A bold heading with an optional back arrow (ShowBackButton, raises BackButtonTapped) and an
    /// optional trailing Font Awesome glyph (ExtraIcon). Colour and size follow the theme until set.
    /// </summary>
    public class TitleLabel : ContentView
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(TitleLabel), null);

        public static readonly BindableProperty FontSizeProperty =
            BindableProperty.Create(nameof(FontSize), typeof(double), typeof(TitleLabel), 18d);

        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(nameof(Color), typeof(Color), typeof(TitleLabel), Color.Default);

        public static readonly BindableProperty ExtraIconProperty =
            BindableProperty.Create(nameof(ExtraIcon), typeof(string), typeof(TitleLabel), null,
                propertyChanged: (obj, _, value) => ((TitleLabel)obj).extraIcon.IsVisible = !string.IsNullOrEmpty((string)value));

        public static readonly BindableProperty ShowBackButtonProperty =
            BindableProperty.Create(nameof(ShowBackButton), typeof(bool), typeof(TitleLabel), false);

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// Lets XAML give named sizes as well as numbers.
        /// </summary>
        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public string ExtraIcon
        {
            get => (string)GetValue(ExtraIconProperty);
            set => SetValue(ExtraIconProperty, value);
        }

        public bool ShowBackButton
        {
            get => (bool)GetValue(ShowBackButtonProperty);
            set => SetValue(ShowBackButtonProperty, value);
        }

        public event Action BackButtonTapped;

        readonly Label extraIcon;

        public TitleLabel()
        {
            // The glyph labels use the FASolid font, and the back label is padded on its right to
            // keep it off the text.
            var backButton = CreateLabel("\uf053", true);
            backButton.Padding = new Thickness(0, 0, 10, 0);
            backButton.SetBinding(IsVisibleProperty, new Binding(nameof(ShowBackButton), source: this));
            var backTap = new TapGestureRecognizer();
            // BackButtonTapped carries no sender or arguments.
            backTap.Tapped += (sender, e) => BackButtonTapped?.Invoke();
            backButton.GestureRecognizers.Add(backTap);

            var text = CreateLabel(null, false);
            text.FontAttributes = FontAttributes.Bold;
            // FillAndExpand takes the spare width, which pushes the extra icon to the trailing
            // edge.
            text.HorizontalOptions = LayoutOptions.FillAndExpand;
            text.SetBinding(Label.TextProperty, new Binding(nameof(Text), source: this));

            extraIcon = CreateLabel(null, true);
            // Starts hidden because ExtraIcon's null default never raises its changed callback.
            extraIcon.IsVisible = false;
            extraIcon.SetBinding(Label.TextProperty, new Binding(nameof(ExtraIcon), source: this));

            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 5),
                Children = { backButton, text, extraIcon },
            };

            // Dynamic resources follow theme changes. Setting Color or FontSize directly replaces
            // the link, and after that the property no longer follows the theme.
            SetDynamicResource(ColorProperty, "PrimaryText");
            SetDynamicResource(FontSizeProperty, "MediumFontSize");
        }

        Label CreateLabel(string glyph, bool icon)
        {
            var label = new Label { Text = glyph, VerticalTextAlignment = TextAlignment.Center };
            if (icon)
                label.SetDynamicResource(Label.FontFamilyProperty, "FASolid");
            // Each label binds to this control, so one change to Color or FontSize restyles all
            // three.
            label.SetBinding(Label.TextColorProperty, new Binding(nameof(Color), source: this));
            label.SetBinding(Label.FontSizeProperty, new Binding(nameof(FontSize), source: this));
            return label;
        }
    }
}
