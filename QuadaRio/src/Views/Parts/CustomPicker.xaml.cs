/*
 * Implements a picker-style view that shows its Title or the selected item's display text and,
 * when tapped, opens a modal popup listing the items as labels. FillPopup rebuilds those labels
 * from Items when Items, DisplayBinding or EnableBinding change, and again before each opening.
 * Tapping a label passes its item to Command and closes the popup; the control never sets
 * SelectedItem itself. ShowPopup and HidePopup share the isBusy flag and the static IsShowingPopup
 * flag, which refuse overlapping animations and a second popup.
 */
using System.Linq;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CustomPicker : ContentView
    {
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(CustomPicker), default(string), BindingMode.OneWay);

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly BindableProperty ItemsProperty = BindableProperty.Create(nameof(Items), typeof(System.Collections.IEnumerable), typeof(CustomPicker), default(System.Collections.IEnumerable), BindingMode.OneWay);

        public System.Collections.IEnumerable Items
        {
            get { return (System.Collections.IEnumerable)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CustomPicker), default(object), BindingMode.OneWay);

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(CustomPicker), default(System.Windows.Input.ICommand), BindingMode.OneWay);

        public System.Windows.Input.ICommand Command
        {
            get { return (System.Windows.Input.ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        /// <summary>
        /// Set while a fade and modal push or pop is running; taps arriving then are ignored, and
        /// an ignored item tap does not run Command.
        /// </summary>
        private bool isBusy;
        private BindingBase _displayBinding;

        /// <summary>
        /// Produces each label's Text from its item; when null, the item's ToString() is used
        /// instead.
        /// </summary>
        public BindingBase DisplayBinding
        {
            get { return _displayBinding; }
            set
            {
                if (_displayBinding == value)
                {
                    return;
                }

                _displayBinding = value;
                FillPopup();
                OnPropertyChanged();
            }
        }

        private BindingBase _enableBinding;

        /// <summary>
        /// Evaluated against each item to drive its label's IsVisible, so items can be hidden
        /// without being removed from Items.
        /// </summary>
        public BindingBase EnableBinding
        {
            get { return _enableBinding; }
            set
            {
                if (_enableBinding == value)
                {
                    return;
                }

                _enableBinding = value;
                FillPopup();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Finds the label whose BindingContext is the same instance as SelectedItem (reference
        /// equality) and returns its text. With no selection or no matching label it falls back to
        /// Title, so selecting an object that is not in Items shows Title.
        /// </summary>
        public string Text
        {
            get
            {
                if (SelectedItem == null)
                {
                    return Title;
                }

                foreach (var label in popupStackLayout.Children.Cast<Label>())
                {
                    if (label.BindingContext == SelectedItem)
                    {
                        return label.Text;
                    }
                }

                return Title;
            }
        }

        public CustomPicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Bindable property changes arrive here by name: Title and SelectedItem changes re-raise
        /// Text so bound displays refresh, while the other listed names rebuild the labels.
        /// </summary>
        protected override void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(Title))
            {
                OnPropertyChanged(nameof(Text));
            }
            else if (propertyName == nameof(Items))
            {
                FillPopup();
            }
            else if (propertyName == nameof(SelectedItem))
            {
                OnPropertyChanged(nameof(Text));
            }
            else if (propertyName == nameof(DisplayBinding) || propertyName == nameof(EnableBinding))
            {
                FillPopup();
            }
        }

        private async void Label_Tapped(object sender, System.EventArgs e)
        {
            await ShowPopup();
        }

        private async void CancelButton_Clicked(object sender, System.EventArgs e)
        {
            await HidePopup();
        }

        private async void Background_Tapped(object sender, System.EventArgs e)
        {
            await HidePopup();
        }

        /// <summary>
        /// Only forwards the tapped label's item to Command; whoever handles the command must
        /// update SelectedItem, and Text then refreshes through OnPropertyChanged.
        /// </summary>
        private async void Item_Tapped(object sender, System.EventArgs e)
        {
            if (isBusy)
            {
                return;
            }

            var item = (sender as BindableObject)?.BindingContext;
            if (item != null)
            {
                Command?.Execute(item);
            }

            await HidePopup();
        }

        /// <summary>
        /// Static, so it is shared by every CustomPicker: while any picker's popup is open, no
        /// other can open one.
        /// </summary>
        public static bool IsShowingPopup { get; private set; }

        private async System.Threading.Tasks.Task ShowPopup()
        {
            if (isBusy || IsShowingPopup)
            {
                return;
            }

            isBusy = true;
            // Rebuilding on each open makes the bold marker follow the current SelectedItem.
            FillPopup();

            // Starting transparent lets the fade run from 0 to 1 over 100 ms, since the modal push
            // itself is unanimated.
            popupPage.Opacity = 0;
            // Sends the back button through HidePopup so the fade and both flags are handled as
            // for Cancel.
            popupPage.BackButtonAction = async () =>
            {
                await HidePopup();
            };
            // Set before the push is awaited, so another picker tapped during the push is already
            // refused.
            IsShowingPopup = true;
            await App.Current.Context.PushModalAsync(popupPage, false);
            await popupPage.FadeTo(1, 100);

            isBusy = false;
        }

        private async System.Threading.Tasks.Task HidePopup()
        {
            if (isBusy)
            {
                return;
            }

            isBusy = true;
            // Fades out first, pops the modal without platform animation, and only then clears
            // both flags.
            await popupPage.FadeTo(0, 100);
            await App.Current.Context.PopModalAsync(false);
            IsShowingPopup = false;
            isBusy = false;
        }

        private void FillPopup()
        {
            // Without items the list is just emptied, skipping the batch and the final
            // notification.
            if (Items == null)
            {
                popupStackLayout.Children.Clear();
                return;
            }

            popupStackLayout.BatchBegin();
            popupStackLayout.Children.Clear();
            // Binding's non-public Clone method gives every label its own copy of DisplayBinding
            // and EnableBinding rather than one shared instance.
            var cloneMethod = typeof(Binding).GetMethod("Clone", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var item in Items)
            {
                // Null entries get no label, so they can never be matched by Text.
                if (item == null)
                {
                    continue;
                }

                // Content that is not a Label is dropped, keeping the children all Labels for the
                // Cast in Text.
                if (ItemTemplate.CreateContent() is Label label)
                {
                    label.BindingContext = item;
                    if (DisplayBinding != null)
                    {
                        label.SetBinding(Label.TextProperty, cloneMethod.Invoke(DisplayBinding, null) as Binding);
                    }
                    else
                    {
                        label.Text = item.ToString();
                    }

                    if (EnableBinding != null)
                    {
                        label.SetBinding(IsVisibleProperty, cloneMethod.Invoke(EnableBinding, null) as Binding);
                    }

                    if (item == SelectedItem)
                    {
                        label.FontAttributes = FontAttributes.Bold;
                    }

                    popupStackLayout.Children.Add(label);
                }
            }

            popupStackLayout.BatchCommit();
            // A null name signals that all properties changed, so Text is re-read against the new
            // labels; no branch of the override matches null, so this does not re-enter FillPopup.
            OnPropertyChanged(null);
        }
    }
}
