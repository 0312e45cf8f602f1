/*
 * Moves keyboard focus to the page element whose name the binding context supplies in FocusOn.
 */
using QuadaRio.Utils;
using System;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateAccountView : X2ContentPage
    {
        public CreateAccountView()
        {
            InitializeComponent();
            // Bound after InitializeComponent, so the XAML names already exist when FindByName
            // resolves them.
            this.SetBinding(FocusOnProperty, new Binding("FocusOn"));
        }

        public string FocusOn
        {
            get => (string)GetValue(FocusOnProperty);
            set => SetValue(FocusOnProperty, value);
        }

        public static readonly BindableProperty FocusOnProperty =
            BindableProperty.Create("FocusOn", typeof(string), typeof(CreateAccountView), null, BindingMode.OneWay, null, FocusOnChanged);

        /// <summary>
        /// Runs only when the value changes, so setting the same name again does not refocus.
        /// </summary>
        private static void FocusOnChanged(BindableObject obj, object old_value, object new_value)
        {
            CreateAccountView view = obj as CreateAccountView;
            if (view is null) return;
            // Null or blank names are ignored, as are names that match nothing or match a non-View
            // element.
            if (!String.IsNullOrWhiteSpace(new_value as string))
            {
                ((view.FindByName(new_value as string)) as View)?.Focus();
            }
        }

    }
}
