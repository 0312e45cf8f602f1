/*
 * Builds one row of a nested site list: a Grid holding a tappable frame with the item's Name and a
 * hidden child StackLayout, plus a round chevron frame beside it. The child stack renders the
 * item's Children with the DrawingTemplate resource, so each nested item gets its own row. The
 * chevron label carries a reference to that child stack and forwards taps to root.Chevron_Tapped.
 * Names and resources are looked up in the row's own scope first, then through parentValues, and
 * resources finally in application resources. Both parentValues and root must be set before
 * LoadDataTemplate runs.
 */
#pragma warning disable 1591

namespace QuadaRio.Views.Main {
    
    
    public partial class SiteItemView : Xamarin.Forms.ContentView {

        private sealed partial class DrawingTemplateLoader {

            /// <summary>
            /// Searched in order by both lookup helpers, and the first match wins; a null array
            /// makes the loops throw.
            /// </summary>
            internal object[] parentValues;
            /// <summary>
            /// Provides the Chevron_Tapped handler, so every row subscribes the same method on this
            /// one view.
            /// </summary>
            internal SiteItemView root;

            internal object LoadDataTemplate() {
                Xamarin.Forms.Grid childRow = new Xamarin.Forms.Grid();
                Xamarin.Forms.StackLayout subStack = new Xamarin.Forms.StackLayout();
                // Each row gets a fresh name scope, so "SubStack" is registered once per row and
                // never clashes with other rows.
                Xamarin.Forms.Internals.INameScope nameScope = new Xamarin.Forms.Internals.NameScope();
                Xamarin.Forms.Internals.NameScope.SetNameScope(childRow, nameScope);
                nameScope.RegisterName("SubStack", subStack);
                // An existing StyleId is kept; only a null one is replaced with the registered
                // name.
                if (subStack.StyleId == null) {
                    subStack.StyleId = "SubStack";
                }

                Xamarin.Forms.Frame rowFrame = new Xamarin.Forms.Frame();
                rowFrame.Margin = new Xamarin.Forms.Thickness(5);
                rowFrame.Padding = new Xamarin.Forms.Thickness(10, 5, 15, 5);
                rowFrame.CornerRadius = 25;
                rowFrame.SetDynamicResource(Xamarin.Forms.VisualElement.BackgroundColorProperty, "SitelistFrameBackground");

                Xamarin.Forms.TapGestureRecognizer selectTap = new Xamarin.Forms.TapGestureRecognizer();
                // The row's own scope only holds "SubStack", so "Self" is always resolved through
                // parentValues; SelectCommand is then read from that element's BindingContext
                // rather than from the item.
                selectTap.SetBinding(Xamarin.Forms.TapGestureRecognizer.CommandProperty, new Xamarin.Forms.Binding("BindingContext.SelectCommand", source: FindByName(nameScope, "Self")));
                // The "." path passes the item bound to this row as the command parameter.
                selectTap.SetBinding(Xamarin.Forms.TapGestureRecognizer.CommandParameterProperty, new Xamarin.Forms.Binding("."));
                rowFrame.GestureRecognizers.Add(selectTap);

                Xamarin.Forms.StackLayout labelStack = new Xamarin.Forms.StackLayout();

                Xamarin.Forms.Label nameLabel = new Xamarin.Forms.Label();
                nameLabel.SetBinding(Xamarin.Forms.Label.TextProperty, new Xamarin.Forms.Binding("Name"));
                nameLabel.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "SitelistFrameText");
                nameLabel.VerticalTextAlignment = Xamarin.Forms.TextAlignment.Center;
                nameLabel.HeightRequest = 40;
                nameLabel.FontSize = 15;
                labelStack.Children.Add(nameLabel);

                subStack.SetBinding(Xamarin.Forms.BindableLayout.ItemsSourceProperty, new Xamarin.Forms.Binding("Children"));
                // Using the same template for the children makes the layout recursive, with one
                // level of rows per level of Children.
                subStack.SetValue(Xamarin.Forms.BindableLayout.ItemTemplateProperty, FindResource("DrawingTemplate"));
                // Starts collapsed; it only appears once something sets IsVisible on it.
                subStack.IsVisible = false;
                subStack.Spacing = 2;
                labelStack.Children.Add(subStack);

                rowFrame.Content = labelStack;
                childRow.Children.Add(rowFrame);

                Xamarin.Forms.Frame chevronFrame = new Xamarin.Forms.Frame();
                chevronFrame.HorizontalOptions = Xamarin.Forms.LayoutOptions.End;
                chevronFrame.VerticalOptions = Xamarin.Forms.LayoutOptions.Start;
                chevronFrame.CornerRadius = 25;
                chevronFrame.WidthRequest = 50;
                chevronFrame.HeightRequest = 50;
                chevronFrame.Margin = new Xamarin.Forms.Thickness(5);
                chevronFrame.Padding = new Xamarin.Forms.Thickness(0);
                // The chevron is hidden for items whose HasChildren is false.
                chevronFrame.SetBinding(Xamarin.Forms.VisualElement.IsVisibleProperty, new Xamarin.Forms.Binding("HasChildren"));
                chevronFrame.SetDynamicResource(Xamarin.Forms.VisualElement.BackgroundColorProperty, "SitelistBackground");
                chevronFrame.SetDynamicResource(Xamarin.Forms.Frame.BorderColorProperty, "SitelistPrimaryText");

                Xamarin.Forms.Label chevronLabel = new Xamarin.Forms.Label();
                // The tap recognizer is attached to this label, so the handler receives the label
                // as sender and can read the row's sub-stack from this attached property.
                chevronLabel.SetValue(SiteItemView.ChildStackProperty, subStack);
                chevronLabel.Text = "\uF078";
                chevronLabel.SetDynamicResource(Xamarin.Forms.Label.TextColorProperty, "SitelistPrimaryText");
                // Throws KeyNotFoundException if the key is missing, or InvalidCastException if
                // the resource is not a string.
                chevronLabel.FontFamily = (string)FindResource("FASolid");
                chevronLabel.FontSize = 20;
                chevronLabel.VerticalOptions = Xamarin.Forms.LayoutOptions.Center;
                chevronLabel.HorizontalOptions = Xamarin.Forms.LayoutOptions.Center;
                chevronLabel.TranslationY = 2;

                Xamarin.Forms.TapGestureRecognizer chevronTap = new Xamarin.Forms.TapGestureRecognizer();
                chevronTap.Tapped += root.Chevron_Tapped;
                chevronLabel.GestureRecognizers.Add(chevronTap);

                chevronFrame.Content = chevronLabel;
                childRow.Children.Add(chevronFrame);
                return childRow;
            }

            /// <summary>
            /// Checks the row's own scope first, then each parent's attached name scope in array
            /// order; a non-bindable parent or one without a scope is skipped.
            /// </summary>
            private object FindByName(Xamarin.Forms.Internals.INameScope ownScope, string name) {
                object found = ownScope.FindByName(name);
                if (found != null) {
                    return found;
                }
                foreach (object parent in parentValues) {
                    if (parent is Xamarin.Forms.BindableObject bindable) {
                        Xamarin.Forms.Internals.INameScope scope = Xamarin.Forms.Internals.NameScope.GetNameScope(bindable);
                        found = scope?.FindByName(name);
                        if (found != null) {
                            return found;
                        }
                    }
                }
                // A null result means no scope knew the name.
                return null;
            }

            private object FindResource(string key) {
                foreach (object parent in parentValues) {
                    // Only VisualElement parents are checked, and a parent with null Resources is
                    // skipped.
                    if (parent is Xamarin.Forms.VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object value)) {
                        return value;
                    }
                }
                // Application resources are consulted last, and only when an application instance
                // exists.
                if (Xamarin.Forms.Application.Current != null && Xamarin.Forms.Application.Current.Resources.TryGetValue(key, out object appValue)) {
                    return appValue;
                }
                throw new System.Collections.Generic.KeyNotFoundException("StaticResource not found for key " + key);
            }
        }
    }
}

#pragma warning restore 1591
