/*
 * A frame whose background colour follows a dynamic resource chosen by key. It starts on the
 * "FrameBackground" resource. Setting BackgroundColorName rebinds it to the resource with that
 * key, so the colour updates whenever that resource changes.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Views.Parts
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DynamicBackgroundFrame : Frame
    {
        public static readonly BindableProperty BackgroundColorNameProperty
            = BindableProperty.Create("ColorName",
                typeof(string),
                typeof(TitleLabel),
                defaultValue: "",
                propertyChanged: BackgroundColorChanged,
                defaultBindingMode: BindingMode.TwoWay);

        public DynamicBackgroundFrame()
        {
            InitializeComponent();
            SetDynamicResource(VisualElement.BackgroundColorProperty, "FrameBackground");
        }
        public string BackgroundColorName
        {
            get => (string)GetValue(BackgroundColorNameProperty);
            set
            {
                // XAML bindings call SetValue directly and skip this setter. The property-changed
                // callback therefore repeats this rebinding for them.
                SetDynamicResource(VisualElement.BackgroundColorProperty, value);
                SetValue(BackgroundColorNameProperty, value);
            }
        }

        private static void BackgroundColorChanged(BindableObject obj, object oldValue, object newValue)
        {
            DynamicBackgroundFrame frame = (DynamicBackgroundFrame)obj;
            // A null or empty key leaves the current resource in place. So the default "" keeps
            // "FrameBackground".
            if (!string.IsNullOrEmpty((string)newValue))
            {
                frame.SetDynamicResource(VisualElement.BackgroundColorProperty, (string)newValue);
            }
        }
    }
}
