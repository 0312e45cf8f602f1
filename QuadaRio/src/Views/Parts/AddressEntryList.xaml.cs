/*
 * A reusable view that exposes a title, icon, color, command and item collection as bindable
 * properties for its XAML layout. Replacing the item collection raises a change notification for
 * the derived HasValues flag, so bindings that show or hide parts of the view based on it
 * re-evaluate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuadaRio.Model;
using QuadaRio.Utils;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddressEntryList : ContentView
    {
        public AddressEntryList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One-way with a null default and no change callback, so the value only flows from the
        /// binding source into the view.
        /// </summary>
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(
            nameof(Title),
            typeof(String),
            typeof(AddressEntryList),
            null,
            BindingMode.OneWay
        );

        public string Title
        {
            set => SetValue(TitleProperty, value);
            get => (string) GetValue(TitleProperty);
        }

        /// <summary>
        /// Takes a non-generic IEnumerable, so any collection can be bound. The callback fires only
        /// when a different collection is assigned, not when the same collection is changed in
        /// place.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(AddressEntryList),
            null,
            BindingMode.OneWay,
            propertyChanged: HandleItemsSourceChanged
        );
        
        public IEnumerable ItemsSource
        {
            set => SetValue(ItemsSourceProperty, value);
            get => (IEnumerable) GetValue(ItemsSourceProperty);
        }

        /// <summary>
        /// Computed on each read rather than stored. It is true only if the source exists and holds
        /// at least one non-null item: [null, null] gives false, [null, "a"] gives true, and a null
        /// source gives false.
        /// </summary>
        public bool HasValues => ItemsSource?.Cast<object>().Any(v => v != null) == true;

        /// <summary>
        /// HasValues has no bindable property of its own, so this raises its notification by hand
        /// on each source change.
        /// </summary>
        public static void HandleItemsSourceChanged(BindableObject obj, object old_value, object new_value)
        {
            (obj as AddressEntryList)?.OnPropertyChanged(nameof(HasValues));
        }

        public static readonly BindableProperty IconProperty = BindableProperty.Create(
            nameof(Icon),
            typeof(string),
            typeof(AddressEntryList),
            null,
            BindingMode.OneWay
        );

        public string Icon
        {
            set => SetValue(IconProperty, value);
            get => (string) GetValue(IconProperty);
        }

        public static readonly BindableProperty ColorProperty = BindableProperty.Create(
            nameof(Color),
            typeof(Color),
            typeof(AddressEntryList),
            null,
            BindingMode.OneWay
        );

        public Color Color
        {
            set => SetValue(ColorProperty, value);
            get => (Color) GetValue(ColorProperty);
        }
        
        /// <summary>
        /// Typed as AsyncCommand rather than ICommand, so a bound value must be that type.
        /// </summary>
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            nameof(Command),
            typeof(AsyncCommand),
            typeof(AddressEntryList),
            null,
            BindingMode.OneWay
        );

        public AsyncCommand Command
        {
            set => SetValue(CommandProperty, value);
            get => (AsyncCommand) GetValue(CommandProperty);
        }
    }
}
