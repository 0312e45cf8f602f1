/*
 * Presents caller-supplied menu content as a popup that can be shown or hidden from code and hides
 * itself when its background is tapped.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    [ContentProperty(nameof(MenuContent))]
    public partial class PopupMenu : ContentView
    {
        /// <summary>
        /// Because of the ContentProperty attribute, elements nested inside a PopupMenu tag in XAML
        /// are assigned here rather than to Content.
        /// </summary>
        public static readonly BindableProperty MenuContentProperty = BindableProperty.Create(
            nameof(MenuContent), typeof(Element), typeof(PopupMenu), default(Element), BindingMode.OneWay);

        /// <summary>
        /// Defaults to x 0, y 1, width 1, height 0.8.
        /// </summary>
        public static readonly BindableProperty PlacementProperty = BindableProperty.Create(
            nameof(Placement), typeof(Rectangle), typeof(PopupMenu), new Rectangle(0, 1, 1, 0.8), BindingMode.OneWay);

        public PopupMenu()
		{
			InitializeComponent();
		}

        public Element MenuContent
        {
            get => (Element)GetValue(MenuContentProperty);
            set => SetValue(MenuContentProperty, value);
        }

        public Rectangle Placement
        {
            get => (Rectangle)GetValue(PlacementProperty);
            set => SetValue(PlacementProperty, value);
        }

        /// <summary>
        /// Flips visibility, so a second call undoes the first.
        /// </summary>
        public void ToggleVisible()
        {
            IsVisible = !IsVisible;
        }

        /// <summary>
        /// Only hides the popup; a later ToggleVisible shows it again.
        /// </summary>
        private void Background_Tapped(object sender, EventArgs e)
        {
            IsVisible = false;
        }
    }
}
