// Stand-in for Xamarin.CommunityToolkit.Behaviors.Internals.ValidationBehavior: checks the value
// of the view it is attached to (an Entry's Text) and gives the view InvalidStyle while it fails.
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Behaviors.Internals
{
    public abstract class ValidationBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty IsValidProperty =
            BindableProperty.Create(nameof(IsValid), typeof(bool), typeof(ValidationBehavior), true, BindingMode.OneWayToSource);

        public static readonly BindableProperty FlagsProperty =
            BindableProperty.Create(nameof(Flags), typeof(ValidationFlags), typeof(ValidationBehavior),
                ValidationFlags.ValidateOnValueChanging, propertyChanged: OnValidationPropertyChanged);

        public static readonly BindableProperty InvalidStyleProperty =
            BindableProperty.Create(nameof(InvalidStyle), typeof(Style), typeof(ValidationBehavior), propertyChanged: OnValidationPropertyChanged);

        VisualElement view;
        Style validStyle;
        bool styleReplaced;
        CancellationTokenSource validation;

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            set => SetValue(IsValidProperty, value);
        }

        public ValidationFlags Flags
        {
            get => (ValidationFlags)GetValue(FlagsProperty);
            set => SetValue(FlagsProperty, value);
        }

        public Style InvalidStyle
        {
            get => (Style)GetValue(InvalidStyleProperty);
            set => SetValue(InvalidStyleProperty, value);
        }

        protected static void OnValidationPropertyChanged(BindableObject bindable, object oldValue, object newValue) =>
            ((ValidationBehavior)bindable).Revalidate();

        protected virtual ValueTask<bool> ValidateAsync(object value, CancellationToken token) => new ValueTask<bool>(true);

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            view = bindable;
            // The behavior's own bindings (e.g. MaximumValue) read the view's binding context.
            SetBinding(BindingContextProperty, new Binding(nameof(BindingContext), source: bindable));
            bindable.PropertyChanged += OnViewPropertyChanged;
            Revalidate();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            bindable.PropertyChanged -= OnViewPropertyChanged;
            RemoveBinding(BindingContextProperty);
            RestoreStyle();
            view = null;
            base.OnDetachingFrom(bindable);
        }

        void OnViewPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InputView.Text) && Flags.HasFlag(ValidationFlags.ValidateOnValueChanging))
                Revalidate();
        }

        async void Revalidate()
        {
            if (view == null)
                return;
            validation?.Cancel();
            var cts = validation = new CancellationTokenSource();
            // The value is always an InputView's Text, and null for any other view;
            // Xamarin.CommunityToolkit passes the value of the property named by ValuePropertyName
            // instead.
            var valid = await ValidateAsync((view as InputView)?.Text, cts.Token);
            if (cts.IsCancellationRequested || view == null)
                return;
            IsValid = valid;
            if (valid)
                RestoreStyle();
            else if (InvalidStyle != null)
            {
                if (!styleReplaced)
                    validStyle = view.Style;
                styleReplaced = true;
                view.Style = InvalidStyle;
            }
        }

        void RestoreStyle()
        {
            if (styleReplaced && view != null)
                view.Style = validStyle;
            styleReplaced = false;
        }
    }
}
