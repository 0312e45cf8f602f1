/*
 * Draws one tappable settings row and carries out a tap according to its SettingType. The
 * constructor builds the row once, and every later property change reruns UpdateView, which
 * formats the value text, picks the action icon and shows the icon, the spinner or the switch in
 * the same grid cell. Taps go through the _tap command to DoTap, and each chosen value goes
 * through the _apply command to Apply, whose running state keeps the spinner shown. The
 * _syncingSwitch flag lets UpdateView copy IsChecked into the switch without that write being
 * taken for a user toggle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.ViewModels.Base;

namespace QuadaRio.Controls
{
    /// <summary>
    /// What tapping a SettingBlock does.
    /// </summary>
    public enum SettingType
    {
        /// <summary>
        /// Runs Command with CommandParameter.
        /// </summary>
        Command,
        /// <summary>
        /// Runs Command like Command does, but has no action icon of its own.
        /// </summary>
        Info,
        /// <summary>
        /// Pushes ViewModel through the app's navigation context.
        /// </summary>
        ViewModel,
        /// <summary>
        /// Asks for text in a prompt with the default keyboard.
        /// </summary>
        String,
        /// <summary>
        /// Asks in a prompt with the numeric keyboard; the value still reaches the setter as a
        /// string.
        /// </summary>
        Numeric,
        /// <summary>
        /// Offers Options in an action sheet.
        /// </summary>
        Enum,
        /// <summary>
        /// Shows a switch in place of the action icon; each toggle reaches the setter as a bool.
        /// </summary>
        Switch,
    }

    /// <summary>
    /// One settings row: icon, title, current value and an action icon. A tap runs Command
    /// (Command, Info), pushes ViewModel (ViewModel), or asks for a value (String and Numeric by a
    /// prompt, Enum from Options, Switch by toggling) and hands it to the BindingContext method
    /// named by Setter, (object sender, string or bool value), or else to Command.
    /// </summary>
    public class SettingBlock : ContentView
    {
        public static readonly BindableProperty TypeProperty = Create(nameof(Type), SettingType.Command);
        public static readonly BindableProperty TitleProperty = Create<string>(nameof(Title), null);
        public static readonly BindableProperty TextProperty = Create<string>(nameof(Text), null);
        /// <summary>
        /// This default is replaced in the constructor by the SecondaryText resource.
        /// </summary>
        public static readonly BindableProperty TextColorProperty = Create(nameof(TextColor), Color.Default);
        public static readonly BindableProperty IconProperty = Create<string>(nameof(Icon), null);
        /// <summary>
        /// This default is replaced in the constructor by the BlockIconColor resource.
        /// </summary>
        public static readonly BindableProperty IconColorProperty = Create(nameof(IconColor), Color.Default);
        public static readonly BindableProperty ActionIconProperty = Create<string>(nameof(ActionIcon), null);
        public static readonly BindableProperty CommandProperty = Create<ICommand>(nameof(Command), null);
        public static readonly BindableProperty CommandParameterProperty = Create<object>(nameof(CommandParameter), null);
        public static readonly BindableProperty ViewModelProperty = Create<BaseViewModel>(nameof(ViewModel), null);
        /// <summary>
        /// Name of a public method on BindingContext; Apply looks it up by its parameter types.
        /// </summary>
        public static readonly BindableProperty SetterProperty = Create<string>(nameof(Setter), null);
        /// <summary>
        /// Null lets DoTap choose the keyboard from Type.
        /// </summary>
        public static readonly BindableProperty KeyboardProperty = Create<Keyboard>(nameof(Keyboard), null);
        /// <summary>
        /// Set from outside to show the spinner in place of the action icon or switch.
        /// </summary>
        public static readonly BindableProperty IsLoadingProperty = Create(nameof(IsLoading), false);
        public static readonly BindableProperty OptionsProperty = Create<IEnumerable<string>>(nameof(Options), null);
        public static readonly BindableProperty PromptProperty = Create<string>(nameof(Prompt), null);
        public static readonly BindableProperty PromptFormattedProperty = Create<string>(nameof(PromptFormatted), null);
        /// <summary>
        /// Two-way, so a user toggle written to IsChecked flows back to the bound setting.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty = Create(nameof(IsChecked), false, BindingMode.TwoWay);

        public SettingType Type { get => (SettingType)GetValue(TypeProperty); set => SetValue(TypeProperty, value); }
        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
        public Color IconColor { get => (Color)GetValue(IconColorProperty); set => SetValue(IconColorProperty, value); }
        /// <summary>
        /// Null gives the type's own icon; "" shows none.
        /// </summary>
        public string ActionIcon { get => (string)GetValue(ActionIconProperty); set => SetValue(ActionIconProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }
        public object CommandParameter { get => GetValue(CommandParameterProperty); set => SetValue(CommandParameterProperty, value); }
        public BaseViewModel ViewModel { get => (BaseViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
        public string Setter { get => (string)GetValue(SetterProperty); set => SetValue(SetterProperty, value); }
        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }
        public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
        public IEnumerable<string> Options { get => (IEnumerable<string>)GetValue(OptionsProperty); set => SetValue(OptionsProperty, value); }
        /// <summary>
        /// The message of the String and Numeric prompt.
        /// </summary>
        public string Prompt { get => (string)GetValue(PromptProperty); set => SetValue(PromptProperty, value); }
        /// <summary>
        /// A "zero|one|many" format that shows a whole-number Text, e.g. "10 seconds".
        /// </summary>
        public string PromptFormatted { get => (string)GetValue(PromptFormattedProperty); set => SetValue(PromptFormattedProperty, value); }
        public bool IsChecked { get => (bool)GetValue(IsCheckedProperty); set => SetValue(IsCheckedProperty, value); }

        private readonly Label _text;
        private readonly Label _actionIcon;
        private readonly X2ActivityIndicator _spinner;
        private readonly Switch _switch;
        /// <summary>
        /// Taps run DoTap through this command.
        /// </summary>
        private readonly AsyncCommand _tap;
        /// <summary>
        /// Its IsExecuting feeds the spinner; the PropertyChanged handler in the constructor
        /// redraws when it changes.
        /// </summary>
        private readonly AsyncCommand _apply;
        /// <summary>
        /// True only while UpdateView writes IsChecked into the switch.
        /// </summary>
        private bool _syncingSwitch;

        public SettingBlock()
        {
            _tap = new AsyncCommand(DoTap);
            _apply = new AsyncCommand(Apply);
            // Redraws when Apply starts and ends, so the spinner covers the time the setter runs.
            _apply.PropertyChanged += (sender, e) => UpdateView();

            var icon = new Label { HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
            icon.SetDynamicResource(Label.FontFamilyProperty, "FASolid");
            icon.SetDynamicResource(Label.FontSizeProperty, "LargeFontSize");
            icon.SetBinding(Label.TextProperty, new Binding(nameof(Icon), source: this));
            icon.SetBinding(Label.TextColorProperty, new Binding(nameof(IconColor), source: this));

            var title = new Label { FontAttributes = FontAttributes.Bold };
            title.SetDynamicResource(Label.FontSizeProperty, "BodyFontSize");
            title.SetDynamicResource(Label.TextColorProperty, "PrimaryText");
            title.SetBinding(Label.TextProperty, new Binding(nameof(Title), source: this));

            _text = new Label();
            _text.SetBinding(Label.TextColorProperty, new Binding(nameof(TextColor), source: this));

            _actionIcon = new Label { VerticalTextAlignment = TextAlignment.Center };
            _actionIcon.SetDynamicResource(Label.FontFamilyProperty, "FASolid");
            _actionIcon.SetDynamicResource(Label.FontSizeProperty, "MediumFontSize");
            _actionIcon.SetDynamicResource(Label.TextColorProperty, "SecondaryText");

            _spinner = new X2ActivityIndicator { WidthRequest = 25, HeightRequest = 25, VerticalOptions = LayoutOptions.Center };

            _switch = new Switch { VerticalOptions = LayoutOptions.Center };
            _switch.Toggled += Switch_Toggled;

            var grid = new Grid
            {
                Padding = new Thickness(5, 10),
                ColumnSpacing = 10,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 40 },
                    new ColumnDefinition(),
                    new ColumnDefinition { Width = GridLength.Auto },
                },
            };
            grid.Children.Add(icon, 0, 0);
            grid.Children.Add(new StackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { title, _text } }, 1, 0);
            grid.Children.Add(_actionIcon, 2, 0);
            grid.Children.Add(_spinner, 2, 0);
            // The action icon, spinner and switch share the last column; UpdateView makes at most
            // one of them visible.
            grid.Children.Add(_switch, 2, 0);
            grid.GestureRecognizers.Add(new TapGestureRecognizer { Command = _tap });
            Content = grid;

            // Set through resources, so theme colours apply until a caller sets its own colour.
            SetDynamicResource(IconColorProperty, "BlockIconColor");
            SetDynamicResource(TextColorProperty, "SecondaryText");
            UpdateView();
        }

        private void UpdateView()
        {
            // A Text that does not parse as an int, e.g. "abc" or null, is shown unchanged even
            // when PromptFormatted is set.
            _text.Text = PromptFormatted != null && int.TryParse(Text, out var count)
                ? count.FormatZeroOneMany(PromptFormatted)
                : Text;
            // An empty value line is hidden, leaving only the title.
            _text.IsVisible = !string.IsNullOrEmpty(_text.Text);

            // Busy while a load runs outside or while Apply runs.
            var busy = IsLoading || _apply.IsExecuting;
            _spinner.IsVisible = _spinner.IsRunning = busy;
            _switch.IsVisible = Type == SettingType.Switch && !busy;
            // A null ActionIcon falls back to the type's icon; an empty one hides the label.
            _actionIcon.Text = ActionIcon ?? DefaultActionIcon(Type);
            _actionIcon.IsVisible = !busy && Type != SettingType.Switch && !string.IsNullOrEmpty(_actionIcon.Text);

            // The flag keeps Switch_Toggled from treating this write as a user change.
            _syncingSwitch = true;
            _switch.IsToggled = IsChecked;
            _syncingSwitch = false;
        }

        /// <summary>
        /// Info, Switch and any other type get null, which hides the action icon.
        /// </summary>
        private static string DefaultActionIcon(SettingType type)
        {
            switch (type)
            {
                case SettingType.Command:
                case SettingType.ViewModel:
                    return "\uf054"; // chevron-right
                case SettingType.String:
                case SettingType.Numeric:
                    return "\uf304"; // pen
                case SettingType.Enum:
                    return "\uf078"; // chevron-down
                default:
                    return null;
            }
        }

        private async Task DoTap()
        {
            // Disabled rows ignore taps.
            if (!IsEnabled)
                return;

            switch (Type)
            {
                case SettingType.Command:
                case SettingType.Info:
                    // Command is skipped when it is missing or CanExecute is false.
                    if (Command?.CanExecute(CommandParameter) == true)
                        Command.Execute(CommandParameter);
                    break;

                case SettingType.ViewModel:
                    if (ViewModel != null)
                        await App.Current.Context.Push(ViewModel);
                    break;

                case SettingType.String:
                case SettingType.Numeric:
                    var keyboard = Keyboard ?? (Type == SettingType.Numeric ? Keyboard.Numeric : Keyboard.Default);
                    // The prompt starts with the current Text, has no placeholder, and -1 leaves
                    // its length unlimited.
                    var value = await Application.Current.MainPage.DisplayPromptAsync(Title, Prompt, I18n.OK, I18n.Cancel,
                        null, -1, keyboard, Text ?? "");
                    // Null means the prompt was cancelled.
                    if (value != null)
                        await _apply.ExecuteAsync(value);
                    break;

                case SettingType.Enum:
                    // A null Options gives a sheet with Cancel alone.
                    var choice = await Application.Current.MainPage.DisplayActionSheet(Title, I18n.Cancel, null,
                        (Options ?? Enumerable.Empty<string>()).ToArray());
                    // The sheet can return the Cancel text, so a choice equal to that text is
                    // taken as a cancel.
                    if (choice != null && choice != I18n.Cancel)
                        await _apply.ExecuteAsync(choice);
                    break;

                case SettingType.Switch:
                    // Flipping the switch raises Toggled, which applies the new value as a user
                    // change.
                    _switch.IsToggled = !_switch.IsToggled;
                    break;
            }
        }

        private void Switch_Toggled(object sender, ToggledEventArgs e)
        {
            // Only the user's toggles reach the setter, not changes coming from IsChecked.
            if (_syncingSwitch || e.Value == IsChecked)
                return;

            // Written first, so the bound setting and the next UpdateView agree with the switch.
            IsChecked = e.Value;
            // Started through ICommand.Execute and not awaited here.
            _apply.Execute(e.Value);
        }

        /// <summary>
        /// Gives the chosen value to the Setter method of the BindingContext, awaiting it when it
        /// returns a Task, or else runs Command with it.
        /// </summary>
        private async Task Apply(object value)
        {
            // Without Setter the value goes to Command, whose CanExecute is checked with the value
            // rather than CommandParameter.
            if (string.IsNullOrEmpty(Setter))
            {
                if (Command?.CanExecute(value) == true)
                    Command.Execute(value);
                return;
            }

            var context = BindingContext;
            // The method must take (object, T) where T is the value's exact runtime type: string
            // from prompts and sheets, bool from the switch. A null BindingContext also ends in
            // the throw below.
            var method = context?.GetType().GetMethod(Setter, new[] { typeof(object), value.GetType() });
            if (method == null)
                throw new MissingMethodException(context?.GetType().Name, Setter);

            object result = null;
            try
            {
                // The row itself is passed as the sender.
                result = method.Invoke(context, new[] { this, value });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the setter's own exception with its stack trace, in place of the
                // reflection wrapper.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }

            // A setter that returns a Task is awaited, so IsExecuting, and with it the spinner,
            // lasts until the setter finishes.
            if (result is Task task)
                await task;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            // Called for every property change, including bindable ones, so any change redraws the
            // row.
            base.OnPropertyChanged(propertyName);
            // Nothing to update before the constructor has built the row.
            if (_switch != null)
                UpdateView();
        }

        /// <summary>
        /// Only IsCheckedProperty passes TwoWay; every other property uses the OneWay default.
        /// </summary>
        private static BindableProperty Create<T>(string name, T defaultValue, BindingMode mode = BindingMode.OneWay)
        {
            return BindableProperty.Create(name, typeof(T), typeof(SettingBlock), defaultValue, mode);
        }
    }
}
