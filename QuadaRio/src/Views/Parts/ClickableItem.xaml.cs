/*
 * A tappable content wrapper that briefly flashes a highlight and then runs an optional command.
 * Each tap plays a 250 ms animation on HighlightOpacity that rises from 0 to 1 and falls back to
 * 0. The same tap also executes Command. Colour, opacity, command and icon are bindable so the
 * XAML side can present and drive them.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [ContentProperty("Content")]
    public partial class ClickableItem : ContentView
    {
        public static readonly BindableProperty HighlightColorProperty
            = BindableProperty.Create(nameof(HighlightColor),
                typeof(Color),
                typeof(ClickableItem),
                defaultValue: Color.FromHex("#8888"),
                defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty HighlightOpacityProperty
            = BindableProperty.Create(nameof(HighlightOpacity),
                typeof(double),
                typeof(ClickableItem),
                defaultValue: 0.0,
                defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty CommandProperty
            = BindableProperty.Create(nameof(Command),
                typeof(ICommand),
                typeof(ClickableItem),
                defaultValue: null,
                defaultBindingMode: BindingMode.TwoWay);
        public static readonly BindableProperty IconProperty
            = BindableProperty.Create(nameof(Icon),
                typeof(string),
                typeof(ClickableItem),
                defaultValue: "\uF054",
                defaultBindingMode: BindingMode.TwoWay);

        public Color HighlightColor
        {
            get => (Color)GetValue(HighlightColorProperty);
            set => SetValue(HighlightColorProperty, value);
        }
        public double HighlightOpacity
        {
            get => (double)GetValue(HighlightOpacityProperty);
            set => SetValue(HighlightOpacityProperty, value);
        }
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }
        public string Icon
        {
            get => (string)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public ClickableItem()
        {
            InitializeComponent();
        }

        private void Tapped(object sender, EventArgs e)
        {
            // Aborting any running flash first lets a repeated tap restart the animation from zero
            // opacity.
            this.AbortAnimation("HighlightAnimation");
            Animation a = new Animation();
            // The first half of the 250 ms, about 125 ms, raises opacity from 0 to 1 with a
            // fast-start CubicOut ease.
            a.Add(0.0, 0.5, new Animation(x => HighlightOpacity = x, 0.0, 1.0, Easing.CubicOut));
            // The second half reverses it through 1 - x. At overall progress 0.75, the child
            // progress is 0.5, SinIn gives about 0.293, and opacity is about 0.707.
            a.Add(0.5, 1.0, new Animation(x => HighlightOpacity = 1.0  - x, 0.0, 1.0, Easing.SinIn));
            // A 16 ms frame interval gives roughly 60 updates per second over the 250 ms length.
            this.Animate("HighlightAnimation", a, 16, 250);
            // The command starts right after the animation begins, with a null parameter. With no
            // command bound, the tap only flashes.
            Command?.Execute(null);
        }
    }
}
