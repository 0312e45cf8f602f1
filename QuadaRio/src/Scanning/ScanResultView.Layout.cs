using QuadaRio.Views;
using Xamarin.Forms;

namespace QuadaRio.Scanning
{

    public partial class ScanResultView : X2ContentPage
    {
        #region Bindables
        /// <summary>
        /// Attached properties with a null default; ScanResultTemplate sets them on each row and
        /// Item_Tapped reads them.
        /// </summary>
        public static readonly BindableProperty ChevronLabelProperty =
            BindableProperty.CreateAttached(
                "ChevronLabel", typeof(Label), typeof(ScanResultView), null
            );
        public static readonly BindableProperty EditStackProperty =
            BindableProperty.CreateAttached(
                "EditStack", typeof(View), typeof(ScanResultView), null
            );
        #endregion

        #region Layout
        /// <summary>
        /// The section shown when the scan returned exactly one result
        /// </summary>
        /// <returns>the section, bound against the page's view model</returns>
        private static View CreateSingleResultView()
        {
            var code = new Label();
            code.SetBinding(Label.TextProperty, "SingleResult.Code");

            var name = new Label();
            name.SetBinding(Label.TextProperty, "SingleResult.Name");

            var loading = new ActivityIndicator();
            loading.SetBinding(ActivityIndicator.IsRunningProperty, "SingleResult.IsLoading");
            // Visibility follows the same flag as IsRunning, so the indicator takes no space once
            // loading ends.
            loading.SetBinding(VisualElement.IsVisibleProperty, "SingleResult.IsLoading");

            var status = new Label();
            status.SetBinding(Label.TextProperty, "SingleResult.StatusText");

            var timestamp = new Label();
            timestamp.SetBinding(Label.TextProperty, "SingleResult.Timestamp");

            var section = new StackLayout
            {
                Children =
                {
                    code,
                    name,
                    loading,
                    status,
                    timestamp,
                    CreateEntryList("SingleResult.FakeAddress.Values.InputEntries"),
                    CreateEntryList("SingleResult.FakeAddress.Values.TechEntries"),
                    CreateEntryList("SingleResult.FakeAddress.Values.OtherEntries"),
                }
            };
            // The section is only shown while HasSingleResult is true; the list below binds
            // HasManyResults, so the two flags decide which of them is visible.
            section.SetBinding(VisualElement.IsVisibleProperty, "HasSingleResult");
            return section;
        }

        /// <summary>
        /// The list shown when the scan returned several results
        /// </summary>
        /// <returns>the list, bound against the page's view model</returns>
        private static View CreateResultListView()
        {
            var results = new CollectionView
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    // An Entry rather than a Label is used for the name, so the name is editable
                    // in the list but read-only in the single-result section.
                    var name = new Entry();
                    name.SetBinding(Entry.TextProperty, "Name");

                    return new StackLayout
                    {
                        Children =
                        {
                            name,
                            CreateEntryList("FakeAddress.Values.InputEntries"),
                            CreateEntryList("FakeAddress.Values.TechEntries"),
                            CreateEntryList("FakeAddress.Values.OtherEntries"),
                        }
                    };
                })
            };
            results.SetBinding(ItemsView.ItemsSourceProperty, "Results");
            results.SetBinding(VisualElement.IsVisibleProperty, "HasManyResults");
            return results;
        }

        /// <summary>
        /// A stack listing the value entries found at the given path
        /// </summary>
        /// <param name="path">Binding path of the entries</param>
        /// <returns>the bound stack</returns>
        private static StackLayout CreateEntryList(string path)
        {
            var list = new StackLayout();
            // The stack has no item template set here, so each entry is shown through the item's
            // own view rather than a laid-out row; the path is resolved against whatever binding
            // context the stack inherits.
            list.SetBinding(BindableLayout.ItemsSourceProperty, path);
            return list;
        }
        #endregion
    }
}
