/*
 * Handles taps and button clicks for the rows of a scan result page. Each row carries its own
 * EditStack and ChevronLabel views through the two bindable properties. Tapping a row reads them
 * back and toggles both views between hidden and faded-in. The info and delete buttons take the
 * ScanItem from their binding context and publish its Item through MessagingCenter under the view
 * model's message keys, leaving the actual handling to subscribers.
 */
namespace QuadaRio.Scanning
{
    using Xamarin.Forms.Xaml;
    using System;
    using Xamarin.Forms;
    using QuadaRio.Resources;
    using System.Threading.Tasks;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanResultView : QuadaRio.Views.X2ContentPage
    {
        /// <summary>
        /// These values are read from the tapped row rather than from this page, so each row can
        /// name its own edit panel and chevron.
        /// </summary>
        public static readonly BindableProperty EditStackProperty = BindableProperty.Create(
            propertyName: "EditStack",
            returnType: typeof(View),
            declaringType: typeof(ScanResultView)
            );

        public static readonly BindableProperty ChevronLabelProperty = BindableProperty.Create(
            propertyName: "ChevronLabel",
            returnType: typeof(Label),
            declaringType: typeof(ScanResultView)
            );

        public ScanResultView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// HideControl runs first so both views are reset to hidden before they become visible
        /// again and fade in from opacity 0 to 1.
        /// </summary>
        async Task ShowControl(View editStack, View chevronLabel)
        {
            await HideControl(editStack, chevronLabel);
            editStack.IsVisible = chevronLabel.IsVisible = true;
            editStack.Animate("FadeTo", new Animation((f) => editStack.Opacity = f, 0, 1), rate: 4);
            chevronLabel.Animate("FadeTo", new Animation((f) => chevronLabel.Opacity = f, 0, 1), rate: 4);
        }

        async Task HideControl(View editStack, View chevronLabel)
        {
            editStack.Animate("FadeTo", new Animation((f) => editStack.Opacity = f, 1, 0), rate: 4);
            chevronLabel.Animate("FadeTo", new Animation((f) => chevronLabel.Opacity = f, 1, 0), rate: 4);
            editStack.IsVisible = chevronLabel.IsVisible = false;
        }

        async void Item_Tapped(object sender, EventArgs e)
        {
            // A sender that is not a bindable object, or a row missing either view, is ignored.
            if (!(sender is BindableObject row)) return;
            var editStack = row.GetValue(EditStackProperty) as View;
            var chevronLabel = row.GetValue(ChevronLabelProperty) as View;
            if (editStack == null || chevronLabel == null) return;
            // Only the edit stack's visibility decides whether the row collapses or expands.
            if (editStack.IsVisible) await HideControl(editStack, chevronLabel);
            else await ShowControl(editStack, chevronLabel);
        }

        void ItemInfoButton_Clicked(object sender, EventArgs e)
        {
            // A sender whose binding context is not a ScanItem sends no message.
            if (!((sender as BindableObject)?.BindingContext is ScanItem item)) return;
            MessagingCenter.Send(this, ScanningViewModel.ItemInfoMessage, item.Item);
        }

        void DeleteItemButton_Clicked(object sender, EventArgs e)
        {
            if (!((sender as BindableObject)?.BindingContext is ScanItem item)) return;
            MessagingCenter.Send(this, ScanningViewModel.DeleteItemMessage, item.Item);
        }
    }
}
