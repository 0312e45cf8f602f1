/*
 * Shows a page modally over the whole screen and lets the caller await how it was closed.
 * ShowDialogAsync clears Result, runs OnShowing, stores a fresh TaskCompletionSource in _closing
 * and pushes the page. The OK button runs OnOk and then Ok, while Cancel and the back button pass
 * null. Close takes _closing once, pops the page and only then completes the task, so the awaiting
 * caller resumes after the page is gone. The frame, title and buttons come from a control
 * template, so a subclass sets only Content, which the ContentPresenter places between the title
 * and the buttons.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using QuadaRio.Resources;

namespace QuadaRio.Controls
{
    /// <summary>
    /// A modal page that shows its Content in a centred frame under the Title, with OK and Cancel
    /// buttons. ShowDialogAsync opens it and gives Result on OK, null on Cancel or back.
    /// </summary>
    public class ModalDialog : ContentPage
    {
        /// <summary>
        /// Default frame width; the template binds the frame's WidthRequest to it.
        /// </summary>
        public static readonly BindableProperty ModalWidthProperty = Create(nameof(ModalWidth), 400d);
        public static readonly BindableProperty ShowButtonsProperty = Create(nameof(ShowButtons), true);
        public static readonly BindableProperty ShowCancelButtonProperty = Create(nameof(ShowCancelButton), true);
        public static readonly BindableProperty OkButtonTextProperty = Create(nameof(OkButtonText), I18n.OK);
        /// <summary>
        /// -1 leaves the OK button's WidthRequest unset, so the button takes its natural width.
        /// </summary>
        public static readonly BindableProperty OkButtonWidthProperty = Create(nameof(OkButtonWidth), -1d);
        /// <summary>
        /// The button row has two equal columns; swapping OkButtonColumn and CancelButtonColumn
        /// swaps the buttons' places.
        /// </summary>
        public static readonly BindableProperty OkButtonColumnProperty = Create(nameof(OkButtonColumn), 1);
        public static readonly BindableProperty CancelButtonColumnProperty = Create(nameof(CancelButtonColumn), 0);

        /// <summary>
        /// The pending completion of the current showing; null while the dialog is not shown, which
        /// turns any further Close into a no-op.
        /// </summary>
        private TaskCompletionSource<object> _closing;

        public ModalDialog()
        {
            // A dynamic resource, so the page follows theme changes made while it is shown.
            SetDynamicResource(BackgroundColorProperty, "ModalBackground");
            // On iOS the presenting page is kept behind the modal page instead of being removed.
            On<iOS>().SetModalPresentationStyle(UIModalPresentationStyle.OverFullScreen);
            // CreateFrame runs when the template is applied and builds the frame around Content.
            ControlTemplate = new ControlTemplate(CreateFrame);
        }

        public double ModalWidth { get => (double)GetValue(ModalWidthProperty); set => SetValue(ModalWidthProperty, value); }
        public bool ShowButtons { get => (bool)GetValue(ShowButtonsProperty); set => SetValue(ShowButtonsProperty, value); }
        public bool ShowCancelButton { get => (bool)GetValue(ShowCancelButtonProperty); set => SetValue(ShowCancelButtonProperty, value); }
        public string OkButtonText { get => (string)GetValue(OkButtonTextProperty); set => SetValue(OkButtonTextProperty, value); }
        public double OkButtonWidth { get => (double)GetValue(OkButtonWidthProperty); set => SetValue(OkButtonWidthProperty, value); }
        public int OkButtonColumn { get => (int)GetValue(OkButtonColumnProperty); set => SetValue(OkButtonColumnProperty, value); }
        public int CancelButtonColumn { get => (int)GetValue(CancelButtonColumnProperty); set => SetValue(CancelButtonColumnProperty, value); }

        /// <summary>
        /// What ShowDialogAsync gives when the dialog is closed with OK.
        /// </summary>
        public object Result { get; set; }

        public async Task<object> ShowDialogAsync()
        {
            // Cleared so that a Result left from an earlier showing is not returned again.
            Result = null;
            OnShowing();
            _closing = new TaskCompletionSource<object>();
            // Kept in a local because Close sets the field to null before it completes the task.
            var closing = _closing;
            // Pushed without animation onto the main page's modal stack; this await ends once the
            // page is shown, and the next await waits for Close.
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(this, false);
            return await closing.Task;
        }

        public async Task<T> ShowDialogAsync<T>()
        {
            // Gives default(T) when the result is null or of another type, e.g. Cancel gives null
            // for a reference type and 0 for int.
            return await ShowDialogAsync() is T result ? result : default;
        }

        /// <summary>
        /// Runs before the dialog is shown.
        /// </summary>
        protected virtual void OnShowing()
        {
        }

        /// <summary>
        /// Runs when OK is pressed, before the dialog closes; sets Result.
        /// </summary>
        protected virtual void OnOk()
        {
        }

        /// <summary>
        /// Closes the dialog with Result.
        /// </summary>
        public void Ok()
        {
            // Hands out whatever Result holds at this moment, so a subclass sets Result before
            // calling Ok.
            Close(Result);
        }

        public void Cancel()
        {
            Close(null);
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true stops the system from popping the page on its own; Cancel pops it
            // through Close.
            Cancel();
            return true;
        }

        private async void Close(object result)
        {
            // The field is read and cleared before the first await, so a second tap or a back
            // press during the pop finds null and returns.
            var closing = _closing;
            if (closing == null)
            {
                return;
            }

            _closing = null;
            await Navigation.PopModalAsync(false);
            // Completed only after the pop, so code after ShowDialogAsync runs with the page gone.
            closing.TrySetResult(result);
        }

        private object CreateFrame()
        {
            var title = new Label { FontAttributes = FontAttributes.Bold, Margin = new Thickness(0, 0, 0, 10) };
            title.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));
            title.SetDynamicResource(Label.FontSizeProperty, "LargeFontSize");
            title.SetDynamicResource(Label.TextColorProperty, "PrimaryText");

            var okButton = new Button { StyleClass = new[] { "Ok" } };
            okButton.SetBinding(Button.TextProperty, new Binding(nameof(OkButtonText), source: this));
            okButton.SetBinding(WidthRequestProperty, new Binding(nameof(OkButtonWidth), source: this));
            okButton.SetBinding(Grid.ColumnProperty, new Binding(nameof(OkButtonColumn), source: this));
            // OnOk runs first so it can set Result before Ok hands it out.
            okButton.Clicked += (sender, e) =>
            {
                OnOk();
                Ok();
            };

            var cancelButton = new Button { Text = I18n.Cancel };
            cancelButton.SetBinding(IsVisibleProperty, new Binding(nameof(ShowCancelButton), source: this));
            cancelButton.SetBinding(Grid.ColumnProperty, new Binding(nameof(CancelButtonColumn), source: this));
            cancelButton.Clicked += (sender, e) => Cancel();

            var buttons = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() },
                Margin = new Thickness(0, 10, 0, 0),
                Children = { okButton, cancelButton }
            };
            // Hides the whole button row, OK included; the dialog then closes only through Ok,
            // Cancel or back.
            buttons.SetBinding(IsVisibleProperty, new Binding(nameof(ShowButtons), source: this));

            // The ContentPresenter inside shows the page's own Content between the title and the
            // buttons.
            var frame = new Frame
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(20),
                Padding = new Thickness(15),
                Content = new StackLayout { Children = { title, new ContentPresenter(), buttons } }
            };
            frame.SetBinding(WidthRequestProperty, new Binding(nameof(ModalWidth), source: this));
            frame.SetDynamicResource(BackgroundColorProperty, "PrimaryBackground");

            // The outer Grid fills the page, so the centred frame floats over the ModalBackground
            // colour.
            return new Grid { Children = { frame } };
        }

        /// <summary>
        /// Registers a bindable property owned by ModalDialog whose type is taken from the default
        /// value.
        /// </summary>
        private static BindableProperty Create<T>(string name, T defaultValue)
        {
            return BindableProperty.Create(name, typeof(T), typeof(ModalDialog), defaultValue);
        }
    }
}
