/*
 * Declares the bindable properties of SiteItemView and wires its bindings at construction. The
 * constructor loads the XAML and then binds, relative to the BindingContext, a tap command, the
 * title and the child list. Each image-name property has a change callback that copies the new
 * string onto the matching property of the view's Item. Values set in XAML or through bindings
 * therefore reach Item.
 */
using System.IO;
using System.Runtime.CompilerServices;
using QuadaRio.Model;
using QuadaRio.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteItemView : ContentView
    {
        /// <summary>
        /// Attached property, default empty string. Its callback does not store the incoming value
        /// but resyncs the title to Item's site name.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.CreateAttached("Title", typeof(string), typeof(SiteItemView), string.Empty, propertyChanged: OnTitleChanged);
        /// <summary>
        /// Each image-name property defaults to the matching Settings value. Item picks up a name
        /// only when a value is set that differs from this default.
        /// </summary>
        public static readonly BindableProperty SiteImageNameProperty = BindableProperty.Create(nameof(SiteImageName), typeof(string), typeof(SiteItemView), Model.Util.Settings.NormalSiteImageName, propertyChanged: OnSiteImageNameChanged);
        public static readonly BindableProperty SiteChangeImageNameProperty = BindableProperty.Create(nameof(SiteChangeImageName), typeof(string), typeof(SiteItemView), Model.Util.Settings.NormalSiteChangeImageName, propertyChanged: OnSiteChangeImageNameChanged);
        public static readonly BindableProperty ChildImageNameProperty = BindableProperty.Create(nameof(ChildImageName), typeof(string), typeof(SiteItemView), Model.Util.Settings.NormalChildImageName, propertyChanged: OnChildImageNameChanged);
        public static readonly BindableProperty ChildSiteImageNameProperty = BindableProperty.Create(nameof(ChildSiteImageName), typeof(string), typeof(SiteItemView), Model.Util.Settings.NormalChildSiteImageName, propertyChanged: OnChildSiteImageNameChanged);
        public static readonly BindableProperty ChildSiteChangeImageNameProperty = BindableProperty.Create(nameof(ChildSiteChangeImageName), typeof(string), typeof(SiteItemView), Model.Util.Settings.NormalChildSiteChangeImageName, propertyChanged: OnChildSiteChangeImageColorChanged);
        public static readonly BindableProperty DrawingImageNameProperty = BindableProperty.Create(nameof(DrawingImageName), typeof(string), typeof(SiteItemView), Model.Util.Settings.NormalDrawingImageName, propertyChanged: OnDrawingImageNameChanged);
        public static readonly BindableProperty ImageColorProperty = BindableProperty.CreateAttached("ImageColor", typeof(Color), typeof(SiteItemView), Model.Util.Settings.NormalColor, propertyChanged: OnImageColorChanged);
        /// <summary>
        /// One-way attached property with a null default. ApplyBindings binds visibility and items
        /// on ChildStack itself.
        /// </summary>
        public static readonly BindableProperty ChildStackProperty = BindableProperty.CreateAttached(nameof(ChildStack), typeof(StackLayout), typeof(SiteItemView), null, BindingMode.OneWay);

        public SiteItemView()
		{
			// Runs before ApplyBindings so the loaded XAML content is in place when the bindings
			// are attached.
			InitializeComponent ();
			ApplyBindings();
		}

		private void ApplyBindings()
		{
			var tapGesture = new TapGestureRecognizer();
			// The binding path resolves against the BindingContext, so a tap runs that context's
			// SelectCommand.
			tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, nameof(SiteItem.SelectCommand));
			Self.GestureRecognizers.Add(tapGesture);

			// Two-way, so an edit to Title is also written back to Site.Name.
			SetBinding(TitleProperty, "Site.Name", BindingMode.TwoWay);

			// Both bindings read Site.RootDrawing; the child list is hidden when the root drawing
			// has no children.
			ChildStack.SetBinding(IsVisibleProperty, "Site.RootDrawing.HasChildren");
			ChildStack.SetBinding(BindableLayout.ItemsSourceProperty, "Site.RootDrawing.Children");
		}

		private static void OnTitleChanged(BindableObject bindable, object oldValue, object newValue)
		{
			// The cast assumes the property is attached to a SiteItemView.
			var control = (SiteItemView)bindable;
            // Null-conditional access skips the reset when Item, its Site or the name is missing,
            // leaving the new value in place.
            if (control.Item?.Site?.Name != null)
                control.Title = control.Item.Site.Name;
		}

		private static void OnSiteImageNameChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var control = (SiteItemView)bindable;
			// Item is dereferenced directly here, so it must be assigned before this property
			// changes; the same holds for the callbacks below.
			control.Item.SiteImageName = (string)newValue;
		}

		private static void OnSiteChangeImageNameChanged(BindableObject bindable, object oldValue, object newValue)
		{
			var control = (SiteItemView)bindable;
			control.Item.SiteChangeImageName = (string)newValue;
		}

		private static void OnChildImageNameChanged(BindableObject bindable, object oldValue, object newValue)
        {
			var control = (SiteItemView)bindable;
			control.Item.ChildImageName = (string)newValue;
		}

		private static void OnChildSiteImageNameChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (SiteItemView)bindable;
			control.Item.ChildSiteImageName = (string)newValue;
		}

		private static void OnChildSiteChangeImageColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (SiteItemView)bindable;
			// Although the callback name mentions color, it forwards the ChildSiteChangeImageName
			// string.
			control.Item.ChildSiteChangeImageName = (string)newValue;
		}

		private static void OnDrawingImageNameChanged(BindableObject bindable, object oldValue, object newValue)
        {
			var control = (SiteItemView)bindable;
			control.Item.DrawingImageName = (string)newValue;
		}

		/// <summary>
		/// Unlike the name callbacks, a color change is not forwarded to Item.
		/// </summary>
		private static void OnImageColorChanged(BindableObject bindable, object oldValue, object newValue)
		{
		}
	}
}
