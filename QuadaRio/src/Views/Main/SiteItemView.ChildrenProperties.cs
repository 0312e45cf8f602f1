/*
 * Renders a tree node: a label bound to Name and a stack that, when HasChildren is true, shows one
 * nested SiteItemView for each item in Children. The bindable properties pass set values into
 * ViewModel only when it is a Drawing.
 */
using System.Collections.ObjectModel;
using QuadaRio.Model;
using QuadaRio.Services.AppActions;
using QuadaRio.ViewModel;
using QuadaRio.ViewModel.Main;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SiteItemView : ContentView
    {
        public static readonly BindableProperty NameProperty =
            BindableProperty.Create("Name", typeof(string), typeof(SiteItemView),
                default(string), propertyChanged: (bindable, oldValue, newValue) => {
                    if (((SiteItemView)bindable).ViewModel is Drawing vm)
                        vm.Name = (string)newValue;
                });

        /// <summary>
        /// The property is declared as object, but the callback casts the new value to
        /// ReadOnlyObservableCollection&lt;Drawing&gt;, so any other non-null type throws.
        /// </summary>
        public static readonly BindableProperty ChildrenProperty = BindableProperty.Create("Children", typeof(object), typeof(SiteItemView),
                default(ReadOnlyObservableCollection<Drawing>),
                propertyChanged: (bindable, oldValue, newValue) => {
                    if (((SiteItemView)bindable).ViewModel is Drawing vm)
                        vm.Children = (ReadOnlyObservableCollection<Drawing>)newValue;
                });

        public static readonly BindableProperty HasChildrenProperty = BindableProperty.Create("HasChildren", typeof(object), typeof(SiteItemView),
               default(bool),
               propertyChanged: (bindable, oldValue, newValue) => {
                   if (((SiteItemView)bindable).ViewModel is Drawing vm)
                       vm.HasChildren = (bool)newValue;
               });

        public SiteItemView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each child view takes the child item itself as its binding context, so nesting repeats
        /// down to items with no children.
        /// </summary>
        private void InitializeComponent()
        {
            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, nameof(Drawing.Name));

            var childrenLayout = new StackLayout();
            childrenLayout.SetBinding(IsVisibleProperty, nameof(Drawing.HasChildren));
            childrenLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(Drawing.Children));
            BindableLayout.SetItemTemplate(childrenLayout, new DataTemplate(() =>
            {
                var childView = new SiteItemView();
                childView.SetBinding(BindingContextProperty, ".");
                return childView;
            }));

            Content = new StackLayout
            {
                Children = { nameLabel, childrenLayout }
            };
        }
    }
}
