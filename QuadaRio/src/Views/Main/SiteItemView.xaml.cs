/*
 * Code-behind for a collapsible item: an attached ChildStack property links a chevron Label to a
 * StackLayout, and tapping the label toggles that stack's visibility and swaps the label's glyph.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.ViewModels;

namespace QuadaRio.Views.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteItemView : ContentView
    {
        /// <summary>
        /// The GetChildStack/SetChildStack pair lets XAML attach a stack to any element, such as
        /// the chevron label.
        /// </summary>
        public static readonly BindableProperty ChildStackProperty = BindableProperty.CreateAttached(nameof(ChildStack), typeof(StackLayout), typeof(SiteItemView), null, BindingMode.OneWay);

        private SiteItemView Self;
        private StackLayout ChildStack;

        public static StackLayout GetChildStack(BindableObject obj)
        {
            return (StackLayout)obj.GetValue(ChildStackProperty);
        }

        public static void SetChildStack(BindableObject obj, StackLayout value)
        {
            obj.SetValue(ChildStackProperty, value);
        }

        public SiteItemView()
        {
            InitializeComponent();
        }

        void Chevron_Tapped(object sender, EventArgs e)
        {
            var label = sender as Label;

            if (label == null)
                return;

            // Read from the tapped label, so each label toggles only its own stack.
            var childStack = SiteItemView.GetChildStack(label);

            if (childStack == null)
                return;

            childStack.IsVisible = !childStack.IsVisible;

            // The first glyph is shown while the stack is visible, the second while it is hidden.
            label.Text = childStack.IsVisible ? "\uf077" : "\uf078";
        }
    }
}
