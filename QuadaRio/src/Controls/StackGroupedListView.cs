/*
 * Renders a grouped collection as one vertical stack. Each group in ItemSource gets an optional
 * header and a divider, followed by one item view and a light divider for each element the group
 * enumerates. Changing either template or ItemSource, or a CollectionChanged event from the
 * source, starts a full rebuild through RecreateChildren. The rebuild shows a busy indicator,
 * builds a fresh StackLayout while yielding between views, then swaps it in on the main thread.
 * Item and divider views are kept in childCache and reused across rebuilds, and tapping an item
 * runs Command with that item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Essentials;
using Xamarin.Forms;

using QuadaRio.Utils.Extensions;


namespace QuadaRio.Controls
{
    public class StackGroupedListView : ContentView
    {
        public DataTemplate HeaderTemplate
        {
            get => (DataTemplate)GetValue(HeaderTemplateProperty);
            set => SetValue(HeaderTemplateProperty, value);
        }
        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }
        public IEnumerable ItemSource
        {
            get => (IEnumerable)GetValue(ItemSourceProperty);
            set => SetValue(ItemSourceProperty, value);
        }
        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }
        public double Spacing
        {
            get => (double)GetValue(SpacingProperty);
            set => SetValue(SpacingProperty, value);
        }

        /// <summary>
        /// Style classes for the divider placed under each header and the one placed under each
        /// item.
        /// </summary>
        private static readonly string[] DividerStyles = new[] { "Divider" };
        private static readonly string[] DividerStylesLight = new[] { "DividerBigLight" };

        public static readonly BindableProperty HeaderTemplateProperty = BindableProperty.Create(nameof(HeaderTemplate), typeof(DataTemplate), typeof(StackGroupedListView), null, BindingMode.OneWay, null, TemplateChanged);
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(StackGroupedListView), null, BindingMode.OneWay, null, TemplateChanged);
        public static readonly BindableProperty ItemSourceProperty = BindableProperty.Create(nameof(ItemSource), typeof(IEnumerable), typeof(StackGroupedListView), null, BindingMode.OneWay, null, ItemSourceChanged);
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(StackGroupedListView));
        public static readonly BindableProperty SpacingProperty = BindableProperty.Create(nameof(Spacing), typeof(double), typeof(StackGroupedListView), 5.0);

        private static void TemplateChanged(BindableObject obj, object old_value, object new_value)
        {
            var instance = (StackGroupedListView)obj;

            // Cached views were inflated from the old item template, so they are dropped before
            // the rebuild; otherwise the rebuild would hand them out again.
            instance.childCache.Clear();

            instance.RecreateChildren().FireAndForget();
        }

        private static void ItemSourceChanged(BindableObject obj, object old_value, object new_value)
        {
            var instance = (StackGroupedListView)obj;

            // Moving the handler from the old collection to the new one keeps a replaced
            // collection from still triggering rebuilds of this view.
            if (old_value is INotifyCollectionChanged old_collection)
                old_collection.CollectionChanged -= instance.OnCollectionChanged;
            if (new_value is INotifyCollectionChanged new_collection)
                new_collection.CollectionChanged += instance.OnCollectionChanged;

            instance.RecreateChildren().FireAndForget();
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RecreateChildren().FireAndForget();
        }

        /// <summary>
        /// Item and divider pairs in the order they were handed out, so the first N items of a
        /// rebuild reuse the first N pairs; replaced only when a rebuild publishes.
        /// </summary>
        private List<(View, View)> childCache = new List<(View, View)>();

        /// <summary>
        /// Counts the rebuilds started; a rebuild that a later one has overtaken stops.
        /// </summary>
        private int rebuilds;

        public async Task RecreateChildren()
        {
            var totalSw = Stopwatch.StartNew();
            var headerSw = new Stopwatch();
            var childSw = new Stopwatch();
            var batchSw = new Stopwatch();
            // The counter is bumped before the early exits, so even a rebuild that ends here with
            // empty content makes any rebuild still in flight stop at its next check.
            var rebuild = ++rebuilds;

            if (ItemSource == null) { Content = null; return; }
            var groups = ItemSource.Cast<object>().ToArray();
            var headerTemplate = HeaderTemplate;
            var itemTemplate = ItemTemplate;
            // A missing header template is allowed, but with no groups or no item template there
            // is nothing to show.
            if (groups.Length == 0 || itemTemplate == null) { Content = null; return; }

            Content = new X2ActivityIndicator
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            // Works on a copy, so an overtaken rebuild that added pairs never changes childCache;
            // only the rebuild that publishes hands its copy over.
            var cache = childCache.ToList();
            var cacheIndex = 0;
            // Captured so the final step can tell whether ItemSource was replaced during the
            // build.
            var source = ItemSource;

            await RecreateChildrenHelper();

            async Task RecreateChildrenHelper()
            {
                var newLayout = new StackLayout();
                newLayout.BindingContext = this;
                // Bound rather than copied, so a later change to Spacing (default 5.0) reaches the
                // shown layout without a rebuild.
                newLayout.SetBinding(StackLayout.SpacingProperty, nameof(Spacing));

                foreach (var group in groups)
                {
                    headerSw.Start();

                    if (headerTemplate != null)
                    {
                        var child = (View)headerTemplate.CreateContent();
                        child.BindingContext = group;
                        newLayout.Children.Add(child);
                        newLayout.Children.Add(new BoxView { StyleClass = DividerStyles });
                    }
                    headerSw.Stop();
                    // Yielding after each header and item keeps the UI responsive; after each
                    // yield, a newer rebuild, seen through the counter, ends this one without
                    // publishing.
                    await Task.Yield();
                    if (rebuild != rebuilds)
                        return;

                    // A group that is not itself enumerable contributes only its header.
                    if (group is IEnumerable children)
                    {
                        childSw.Start();

                        foreach (var value in children)
                        {
                            View child;
                            View divider;

                            // The index runs across all groups. With 3 cached pairs and groups
                            // holding 5 items in total, items 1 to 3 reuse pairs 0 to 2, and items
                            // 4 and 5 get new pairs, leaving 5 in the cache.
                            if (cacheIndex < cache.Count)
                            {
                                (child, divider) = cache[cacheIndex++];
                            }
                            else
                            {
                                child = (View)itemTemplate.CreateContent();
                                // The path resolves against the item set as BindingContext below,
                                // so the item's own IsVisible property shows or hides its view and
                                // divider.
                                child.SetBinding(IsVisibleProperty, nameof(IsVisible));

                                var tap_gesture_recognizer = new TapGestureRecognizer();
                                tap_gesture_recognizer.Tapped += ItemTapped;
                                child.GestureRecognizers.Add(tap_gesture_recognizer);

                                divider = new BoxView { StyleClass = DividerStylesLight };
                                divider.SetBinding(IsVisibleProperty, nameof(IsVisible));

                                cache.Add((child, divider));
                                // Keeps the index past the end, so once the cache runs out every
                                // further item gets a new pair.
                                cacheIndex = cache.Count;
                            }

                            child.BindingContext = value;
                            divider.BindingContext = value;
                            newLayout.Children.Add(child);
                            newLayout.Children.Add(divider);

                            await Task.Yield();
                            if (rebuild != rebuilds)
                                return;
                        }
                        // The header and item stopwatches accumulate over all groups, and their
                        // times include the time spent yielding.
                        childSw.Stop();
                    }
                }

                await Device.InvokeOnMainThreadAsync(() =>
                {
                    // A rebuild overtaken by a newer source or rebuild (one started later may
                    // finish first) publishes nothing.
                    if (ItemSource != source || rebuild != rebuilds)
                        return;
                    batchSw.Start();
                    // The whole layout appears in one assignment, together with the cache its
                    // views came from.
                    Content = newLayout;
                    childCache = cache;
                    batchSw.Stop();
                }); // Add filled nodes in single call

                totalSw.Stop();

                // Logs total, header, item and publish times; it also runs when the publish step
                // returned early.
                X2Log.WriteLine($"RecreateChildren: {totalSw.Elapsed} {headerSw.Elapsed} {childSw.Elapsed} {batchSw.Elapsed}");
            }
        }

        /// <summary>
        /// Passes the binding context of the tapped view, which is its item, as the command
        /// parameter; with no Command set, a tap does nothing.
        /// </summary>
        private void ItemTapped(object sender, EventArgs e) => Command?.Execute((sender as BindableObject)?.BindingContext);
    }
}
