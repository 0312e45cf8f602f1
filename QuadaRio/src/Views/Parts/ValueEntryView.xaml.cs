/*
 * A Xamarin.Forms view with a bindable TextColor that hides itself whenever it has no binding
 * context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuadaRio.Model;

namespace QuadaRio.Views.Parts {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class ValueEntryView : ContentView {
    /// <summary>
    /// Registering TextColor as a bindable property lets XAML bind or style it.
    /// </summary>
    public static readonly BindableProperty TextColorProperty = BindableProperty.Create("TextColor", typeof(Color), typeof(ValueEntryView));

    public Color TextColor {
      get => (Color) GetValue(TextColorProperty);
      set => SetValue(TextColorProperty, value);
    }

    public ValueEntryView() {
      InitializeComponent();
    }

    protected override void OnBindingContextChanged() {
      base.OnBindingContextChanged();

      // Runs on every context change, so a null context hides the view and any non-null one shows
      // it again.
      IsVisible = BindingContext != null;
    }
  }
}
