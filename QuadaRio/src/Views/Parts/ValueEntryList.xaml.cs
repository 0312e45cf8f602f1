/*
 * A content view with a bindable title and item sequence, plus a computed flag telling whether the
 * sequence holds any non-null item. Replacing the sequence raises a change notification for that
 * flag, so bindings to it re-read it.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ValueEntryList : ContentView
    {
        public static readonly BindableProperty TitleProperty =
            BindableProperty.Create(nameof(Title), typeof(string), typeof(ValueEntryList), null,
                BindingMode.OneWay);

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(ValueEntryList), null,
                propertyChanged: HandleItemsSourceChanged);

        public ValueEntryList()
        {
            InitializeComponent();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public System.Collections.IEnumerable ItemsSource
        {
            get => (System.Collections.IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public bool HasValues
        {
            // Recomputed on every read, with no stored value: a sequence of two nulls gives false,
            // and one non-null item gives true.
            get => ItemsSource != null && ItemsSource.Cast<object>().Any(v => v != null);
        }

        static void HandleItemsSourceChanged(BindableObject obj, object old_value, object new_value)
        {
            var list = obj as ValueEntryList;
            // Only assigning a new ItemsSource reaches this callback, so items added to the same
            // collection raise no notification.
            list.OnPropertyChanged(nameof(ValueEntryList.HasValues));
        }
    }
}
