/*
 * Builds the list cell template that shows one scan result. The factory lambda creates a vertical
 * stack of labels, a frame and a spinner, each bound by property name to the cell's binding
 * context. The info marker and frame are shown by the item's info flag, and the spinner runs and
 * shows while the item loads.
 */
using QuadaRio.Models;
using QuadaRio.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Scanning
{
    [XamlFilePath("Views\\Scanning\\ScanResultView.xaml")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanResultView : X2ContentPage
    {
        /// <summary>
        /// Item layout for a single scan result, bound to a <see cref="ScanItem"/>.
        /// </summary>
        private static DataTemplate CreateScanItemTemplate()
        {
            // The lambda runs for each cell created, so every cell gets its own controls, and the
            // bindings resolve against whatever item becomes that cell's binding context.
            return new DataTemplate(() =>
            {
                var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
                nameLabel.SetBinding(Label.TextProperty, nameof(ScanItem.Name));

                var statusLabel = new Label();
                statusLabel.SetBinding(Label.TextProperty, nameof(ScanItem.StatusText));

                var infoMarker = new Label { Text = "i" };
                infoMarker.SetBinding(VisualElement.IsVisibleProperty, nameof(ScanItem.HasInfo));

                var timestampLabel = new Label { FontSize = 12 };
                timestampLabel.SetBinding(Label.TextProperty, nameof(ScanItem.Timestamp));

                var infoFrame = new Frame { Padding = 0, HasShadow = false };
                infoFrame.SetBinding(VisualElement.IsVisibleProperty, nameof(ScanItem.HasInfo));

                var loadingIndicator = new ActivityIndicator();
                loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(ScanItem.IsLoading));
                // Binding visibility as well as IsRunning hides the spinner entirely when the item
                // is not loading, rather than only stopping it.
                loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(ScanItem.IsLoading));

                var root = new StackLayout
                {
                    Children =
                    {
                        nameLabel,
                        statusLabel,
                        infoMarker,
                        timestampLabel,
                        infoFrame,
                        loadingIndicator
                    }
                };
                // Gives screen readers the item's name for the whole cell.
                root.SetBinding(AutomationProperties.NameProperty, nameof(ScanItem.Name));

                return new ViewCell { View = root };
            });
        }
    }
}
