/*
 * Shows a page counter between previous and next buttons. Both bindable properties call Update on
 * change, which redraws the label and enables each button only when there is a page in its
 * direction. The buttons write Page, which flows back through its two-way binding. Only the
 * buttons clamp Page; a value bound from outside is shown as it is.
 */
using System;
using Xamarin.Forms;

namespace QuadaRio.Controls
{
    /// <summary>
    /// Previous/next buttons around "Page / MaxPage". Page is 1-based and two-way; the buttons keep
    /// it within 1..MaxPage.
    /// </summary>
    public class Pager : ContentView
    {
        /// <summary>
        /// Two-way by default, so a tap on a button updates the bound page number.
        /// </summary>
        public static readonly BindableProperty PageProperty =
            BindableProperty.Create(nameof(Page), typeof(int), typeof(Pager), 1, BindingMode.TwoWay, propertyChanged: Changed);

        public static readonly BindableProperty MaxPageProperty =
            BindableProperty.Create(nameof(MaxPage), typeof(int), typeof(Pager), 1, propertyChanged: Changed);

        public int Page
        {
            get => (int)GetValue(PageProperty);
            set => SetValue(PageProperty, value);
        }

        public int MaxPage
        {
            get => (int)GetValue(MaxPageProperty);
            set => SetValue(MaxPageProperty, value);
        }

        readonly Button previous = CreateButton("\uf053");
        readonly Button next = CreateButton("\uf054");
        readonly Label label = new Label { VerticalTextAlignment = TextAlignment.Center };

        public Pager()
        {
            // Clamped at both ends: with MaxPage 3 and Page 3, next would give Math.Min(3, 4),
            // which is 3, but its button is already disabled.
            previous.Clicked += (sender, e) => Page = Math.Max(1, Page - 1);
            next.Clicked += (sender, e) => Page = Math.Min(MaxPage, Page + 1);
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Children = { previous, label, next },
            };
            // Draws the defaults, "1 / 1" with both buttons disabled, before any binding arrives.
            Update();
        }

        static Button CreateButton(string glyph)
        {
            var button = new Button { Text = glyph, BackgroundColor = Color.Transparent };
            button.SetDynamicResource(Button.FontFamilyProperty, "FASolid");
            button.SetDynamicResource(Button.TextColorProperty, "PrimaryText");
            return button;
        }

        static void Changed(BindableObject obj, object oldValue, object newValue) => ((Pager)obj).Update();

        void Update()
        {
            // A MaxPage below 1, e.g. 0 for an empty list, is shown as 1, so Page 1 reads "1 / 1".
            label.Text = $"{Page} / {Math.Max(MaxPage, 1)}";
            previous.IsEnabled = Page > 1;
            // With MaxPage 0 and Page 1 both buttons are disabled.
            next.IsEnabled = Page < MaxPage;
        }
    }
}
