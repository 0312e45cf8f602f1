// Stand-in for Xamarin.CommunityToolkit.UI.Views.Expander: a header that is always shown and a
// content shown only while IsExpanded; tapping the header toggles it.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    [ContentProperty(nameof(Content))]
    public class Expander : StackLayout
    {
        public static readonly BindableProperty HeaderProperty =
            BindableProperty.Create(nameof(Header), typeof(View), typeof(Expander), propertyChanged: OnPartChanged);

        public static readonly BindableProperty ContentProperty =
            BindableProperty.Create(nameof(Content), typeof(View), typeof(Expander), propertyChanged: OnPartChanged);

        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((Expander)b).UpdateContentVisibility());

        readonly TapGestureRecognizer headerTap;

        public Expander()
        {
            Spacing = 0;
            headerTap = new TapGestureRecognizer { Command = new Command(() => IsExpanded = !IsExpanded) };
        }

        public View Header
        {
            get => (View)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        static void OnPartChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var expander = (Expander)bindable;
            if (oldValue is View old)
                old.GestureRecognizers.Remove(expander.headerTap);
            expander.Children.Clear();
            if (expander.Header != null)
            {
                if (!expander.Header.GestureRecognizers.Contains(expander.headerTap))
                    expander.Header.GestureRecognizers.Add(expander.headerTap);
                expander.Children.Add(expander.Header);
            }
            if (expander.Content != null)
                expander.Children.Add(expander.Content);
            expander.UpdateContentVisibility();
        }

        /// <summary>
        /// Shows or hides the content at once; Xamarin.CommunityToolkit's Expander animates the
        /// change over ExpandAnimationLength and CollapseAnimationLength.
        /// </summary>
        void UpdateContentVisibility()
        {
            if (Content != null)
                Content.IsVisible = IsExpanded;
        }
    }
}
