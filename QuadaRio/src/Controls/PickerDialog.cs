/*
 * Builds a list of rows from Options each time it opens and turns the tapped rows into the
 * dialog's result. OnShowing wraps each option in a PickerOption and then a PickerItem, whose
 * Selected and IsVisible properties drive each row's check mark and visibility through bindings.
 * The search field only changes IsVisible, through SearchFilterFunction. In single mode a tap sets
 * Result to the option's key and closes; in multi mode taps toggle Selected and OnOk collects the
 * selected keys in list order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using QuadaRio.Resources;

namespace QuadaRio.Controls
{
    /// <summary>
    /// Lets the user pick one option (a tap picks it) or several (taps toggle, OK confirms).
    /// An option is a PickerOption, whose Key is the result, or any object, which is its own key.
    /// </summary>
    public class PickerDialog : ModalDialog
    {
        private readonly Entry _search;
        private readonly StackLayout _rows;
        /// <summary>
        /// One item per option, in Options order; rebuilt on every showing.
        /// </summary>
        private List<PickerItem> _items = new List<PickerItem>();
        /// <summary>
        /// True only while ShowMultiDialogAsync runs; it decides how taps and OnOk behave.
        /// </summary>
        private bool _multi;

        public PickerDialog()
        {
            _search = new Entry { Placeholder = I18n.Search };
            // Refilters the rows on every change of the search text.
            _search.TextChanged += (sender, e) => UpdateVisibility();
            _rows = new StackLayout { Spacing = 0 };
            Content = new StackLayout { Children = { _search, new ScrollView { Content = _rows } } };
        }

        public IEnumerable Options { get; set; }

        /// <summary>
        /// The key shown as selected when the dialog opens.
        /// </summary>
        public object SelectedItem { get; set; }

        /// <summary>
        /// (key, search text) → whether the option stays visible; no search field without it.
        /// </summary>
        public Func<object, string, bool> SearchFilterFunction { get; set; }

        /// <summary>
        /// Options whose key is of this type are shown through ItemTemplate, bound to the key.
        /// </summary>
        public Type BindingType { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        public async Task<List<T>> ShowMultiDialogAsync<T>()
        {
            _multi = true;
            try
            {
                // OnOk gives a List<object> of keys; keys not of type T are dropped, and Cancel
                // gives null rather than an empty list.
                return (await ShowDialogAsync() as IEnumerable<object>)?.OfType<T>().ToList();
            }
            finally
            {
                // Reset so that a later plain ShowDialogAsync works in single mode.
                _multi = false;
            }
        }

        protected override void OnShowing()
        {
            // Cleared so that a search left from the last showing does not hide rows.
            _search.Text = null;
            _search.IsVisible = SearchFilterFunction != null;
            _rows.Children.Clear();
            // A null Options gives an empty list. A plain object becomes its own key with its
            // ToString as text. A null option gets key null, so it starts selected while
            // SelectedItem is null, and every key equal to SelectedItem starts selected.
            _items = (Options ?? new object[0]).Cast<object>()
                .Select(o => o as PickerOption ?? new PickerOption { Key = o, Display = o?.ToString() })
                .Select(option => new PickerItem { Value = option, Content = CreateContent(option), Selected = Equals(option.Key, SelectedItem) })
                .ToList();
            foreach (var item in _items)
            {
                _rows.Children.Add(CreateRow(item));
            }
        }

        protected override void OnOk()
        {
            // Multi mode returns every selected key, or an empty list when none is; single mode
            // returns the first selected key, or null, so OK keeps the preselected key.
            Result = _multi
                ? (object)_items.Where(item => item.Selected).Select(item => item.Value.Key).ToList()
                : _items.FirstOrDefault(item => item.Selected)?.Value.Key;
        }

        private View CreateContent(PickerOption option)
        {
            // With BindingType null the template serves every key, else only keys of that type; a
            // null key is no instance of any type and falls back to the label.
            if (ItemTemplate != null && (BindingType == null || BindingType.IsInstanceOfType(option.Key)))
            {
                var view = (View)ItemTemplate.CreateContent();
                view.BindingContext = option.Key;
                return view;
            }

            var label = new Label { Text = option.Display, VerticalOptions = LayoutOptions.Center };
            label.SetDynamicResource(Label.FontSizeProperty, "MediumFontSize");
            return label;
        }

        private View CreateRow(PickerItem item)
        {
            var check = new Label { Text = "\uf00c", VerticalOptions = LayoutOptions.Center };
            check.SetDynamicResource(Label.FontFamilyProperty, "FASolid");
            check.SetDynamicResource(Label.TextColorProperty, "OkColor");
            // The check and the row bind to the PickerItem through the row's BindingContext; the
            // check shows only while the item is selected.
            check.SetBinding(IsVisibleProperty, nameof(PickerItem.Selected));
            Grid.SetColumn(check, 1);

            var row = new Grid
            {
                BindingContext = item,
                Padding = new Thickness(5, 8),
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } },
                Children = { item.Content, check }
            };
            // Follows IsVisible, which UpdateVisibility sets from the search.
            row.SetBinding(IsVisibleProperty, nameof(PickerItem.IsVisible));

            var tap = new TapGestureRecognizer();
            tap.Tapped += (sender, e) => Tapped(item);
            row.GestureRecognizers.Add(tap);
            return row;
        }

        private void Tapped(PickerItem item)
        {
            if (_multi)
            {
                item.Selected = !item.Selected;
                return;
            }

            // Single mode: the tapped key becomes Result and the dialog closes at once, without
            // OnOk.
            Result = item.Value.Key;
            Ok();
        }

        private void UpdateVisibility()
        {
            var text = _search.Text;
            foreach (var item in _items)
            {
                // An empty search shows every row; the filter is given the key, not the display
                // text.
                item.IsVisible = string.IsNullOrEmpty(text) || SearchFilterFunction == null || SearchFilterFunction(item.Value.Key, text);
            }
        }
    }
}
