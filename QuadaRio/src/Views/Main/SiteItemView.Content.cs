/*
 * Builds a site row whose icon and info text restyle by SiteStatus triggers.
 */
namespace QuadaRio.Views.Main {
    using Xamarin.CommunityToolkit.Extensions;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using Xamarin.Forms.Xaml;
    
    
    public partial class SiteItemView : Xamarin.Forms.ContentView {
        
        /// <summary>
        /// Child drawings start hidden; unknown application resource keys throw
        /// KeyNotFoundException.
        /// </summary>
        private void InitializeComponent() {
            // The indexer sees only keys of the application dictionary itself or of one it merged
            // directly; TryGetValue also searches dictionaries merged through Source.
            object AppResource(string key) => global::Xamarin.Forms.Application.Current.Resources.TryGetValue(key, out object value) ? value : throw new System.Collections.Generic.KeyNotFoundException(key);

            global::Xamarin.Forms.Grid grid = new global::Xamarin.Forms.Grid();
            global::Xamarin.Forms.StackLayout stackLayout = new global::Xamarin.Forms.StackLayout();

            global::Xamarin.Forms.Internals.INameScope nameScope = global::Xamarin.Forms.Internals.NameScope.GetNameScope(this);
            if ((nameScope == null)) {
                nameScope = new global::Xamarin.Forms.Internals.NameScope();
            }
            global::Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("Self", this);
            if ((this.StyleId == null)) {
                this.StyleId = "Self";
            }
            nameScope.RegisterName("ChildStack", stackLayout);
            if ((stackLayout.StyleId == null)) {
                stackLayout.StyleId = "ChildStack";
            }
            this.Self = this;
            this.ChildStack = stackLayout;

            grid.Padding = new global::Xamarin.Forms.Thickness(2D);
            grid.RowDefinitions = ((global::Xamarin.Forms.RowDefinitionCollection)(new global::Xamarin.Forms.RowDefinitionCollectionTypeConverter().ConvertFromInvariantString("auto,auto,auto,5")));
            grid.ColumnDefinitions = ((global::Xamarin.Forms.ColumnDefinitionCollection)(new global::Xamarin.Forms.ColumnDefinitionCollectionTypeConverter().ConvertFromInvariantString("40,*,35")));
            grid.RowSpacing = 2D;
            grid.ColumnSpacing = 0D;

            global::Xamarin.Forms.Style style = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Label));
            style.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.FontSizeProperty, Value = 25D });
            style.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.View.VerticalOptionsProperty, Value = global::Xamarin.Forms.LayoutOptions.Center });
            style.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.View.MarginProperty, Value = new global::Xamarin.Forms.Thickness(5D, 0D, 10D, 0D) });
            grid.Resources.Add("IconLabelBase", style);

            global::Xamarin.Forms.Style style1 = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Label));
            style1.BasedOn = style;
            style1.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.FontFamilyProperty, Value = AppResource("FARegular") });
            style1.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = " " });
            style1.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("WarningColor") });
            grid.Resources.Add("QuestionIcon", style1);

            string iconStr = "\uF00C";
            global::Xamarin.Forms.Style style2 = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Label));
            style2.BasedOn = style;
            style2.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.FontFamilyProperty, Value = AppResource("FASolid") });
            style2.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = iconStr });
            style2.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("OkColor") });
            grid.Resources.Add("CheckIcon", style2);

            string alertStr = "\uF06A";
            global::Xamarin.Forms.Style style3 = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Label));
            style3.BasedOn = style;
            style3.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.FontFamilyProperty, Value = AppResource("FASolid") });
            style3.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = alertStr });
            style3.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("SitelistAlarm") });
            grid.Resources.Add("AlertIcon", style3);

            string offlineStr = "\uF06A";
            global::Xamarin.Forms.Style style4 = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Label));
            style4.BasedOn = style;
            style4.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.FontFamilyProperty, Value = AppResource("FASolid") });
            style4.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = offlineStr });
            style4.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("SitelistFault") });
            grid.Resources.Add("ErrorIcon", style4);

            string pauseStr = "\uF28B";
            global::Xamarin.Forms.Style style5 = new global::Xamarin.Forms.Style(typeof(global::Xamarin.Forms.Label));
            style5.BasedOn = style;
            style5.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.FontFamilyProperty, Value = AppResource("FARegular") });
            style5.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = pauseStr });
            style5.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("WarningColor") });
            grid.Resources.Add("PauseIcon", style5);

            DrawingTemplateLoader drawingTemplateLoader = new DrawingTemplateLoader();
            global::Xamarin.Forms.DataTemplate dataTemplate = new global::Xamarin.Forms.DataTemplate(drawingTemplateLoader.LoadDataTemplate);
            drawingTemplateLoader.parentValues = new object[3] {
                    dataTemplate,
                    grid,
                    this};
            drawingTemplateLoader.root = this;
            grid.Resources.Add("DrawingTemplate", dataTemplate);

            global::Xamarin.Forms.BoxView boxView = new global::Xamarin.Forms.BoxView();
            global::Xamarin.Forms.Grid.SetRowSpan(boxView, 2);
            global::Xamarin.Forms.Grid.SetColumnSpan(boxView, 2);
            boxView.BackgroundColor = global::Xamarin.Forms.Color.Transparent;
            global::Xamarin.Forms.TapGestureRecognizer tapGestureRecognizer = new global::Xamarin.Forms.TapGestureRecognizer();
            tapGestureRecognizer.SetBinding(global::Xamarin.Forms.TapGestureRecognizer.CommandProperty, new global::Xamarin.Forms.Binding("SelectCommand"));
            boxView.GestureRecognizers.Add(tapGestureRecognizer);
            grid.Children.Add(boxView);

            global::Xamarin.Forms.Label label = new global::Xamarin.Forms.Label();
            global::Xamarin.Forms.Grid.SetRowSpan(label, 2);
            label.Style = style1;
            label.InputTransparent = true;
            global::Xamarin.Forms.DataTrigger dataTrigger = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
            dataTrigger.Binding = new global::Xamarin.Forms.Binding("SiteStatus");
            dataTrigger.Value = "Ok";
            dataTrigger.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.VisualElement.StyleProperty, Value = style2 });
            label.Triggers.Add(dataTrigger);
            global::Xamarin.Forms.DataTrigger dataTrigger1 = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
            dataTrigger1.Binding = new global::Xamarin.Forms.Binding("SiteStatus");
            dataTrigger1.Value = "Alarm";
            dataTrigger1.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.VisualElement.StyleProperty, Value = style3 });
            label.Triggers.Add(dataTrigger1);
            global::Xamarin.Forms.DataTrigger dataTrigger2 = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
            dataTrigger2.Binding = new global::Xamarin.Forms.Binding("SiteStatus");
            dataTrigger2.Value = "Fault";
            dataTrigger2.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.VisualElement.StyleProperty, Value = style4 });
            label.Triggers.Add(dataTrigger2);
            global::Xamarin.Forms.DataTrigger dataTrigger3 = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
            dataTrigger3.Binding = new global::Xamarin.Forms.Binding("SiteStatus");
            dataTrigger3.Value = "Disabled";
            dataTrigger3.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.VisualElement.StyleProperty, Value = style5 });
            label.Triggers.Add(dataTrigger3);
            grid.Children.Add(label);

            global::Xamarin.Forms.Label label1 = new global::Xamarin.Forms.Label();
            global::Xamarin.Forms.Grid.SetRow(label1, 0);
            global::Xamarin.Forms.Grid.SetColumn(label1, 1);
            label1.SetBinding(global::Xamarin.Forms.Label.TextProperty, new global::Xamarin.Forms.Binding("Site.Name"));
            label1.FontSize = ((double)(AppResource("MediumFontSize")));
            label1.InputTransparent = true;
            label1.SetDynamicResource(global::Xamarin.Forms.Label.TextColorProperty, "SitelistPrimaryText");
            grid.Children.Add(label1);

            global::Xamarin.Forms.Label label2 = new global::Xamarin.Forms.Label();
            global::Xamarin.Forms.Grid.SetRow(label2, 1);
            global::Xamarin.Forms.Grid.SetColumn(label2, 1);
            label2.SetBinding(global::Xamarin.Forms.Label.TextProperty, ((IMarkupExtension<global::Xamarin.Forms.BindingBase>)(new TranslateExtension { Text = "OK" })).ProvideValue(null));
            label2.FontSize = ((double)(AppResource("SmallFontSize")));
            label2.Margin = new global::Xamarin.Forms.Thickness(0D, 0D, 0D, 2D);
            label2.InputTransparent = true;
            label2.SetDynamicResource(global::Xamarin.Forms.Label.TextColorProperty, "SitelistPrimaryText");
            global::Xamarin.Forms.DataTrigger dataTrigger4 = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
            dataTrigger4.Binding = new global::Xamarin.Forms.Binding("SiteStatus");
            dataTrigger4.Value = "Alarm";
            dataTrigger4.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("SitelistAlarm") });
            dataTrigger4.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = new global::Xamarin.Forms.Binding("SiteInfoLine.Localized") });
            label2.Triggers.Add(dataTrigger4);
            global::Xamarin.Forms.DataTrigger dataTrigger5 = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
            dataTrigger5.Binding = new global::Xamarin.Forms.Binding("SiteStatus");
            dataTrigger5.Value = "Fault";
            dataTrigger5.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("SitelistFault") });
            dataTrigger5.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = new global::Xamarin.Forms.Binding("SiteInfoLine.Localized") });
            label2.Triggers.Add(dataTrigger5);
            global::Xamarin.Forms.DataTrigger dataTrigger6 = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
            dataTrigger6.Binding = new global::Xamarin.Forms.Binding("SiteStatus");
            dataTrigger6.Value = "Disabled";
            dataTrigger6.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty, Value = new DynamicResource("WarningColor") });
            dataTrigger6.Setters.Add(new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextProperty, Value = new global::Xamarin.Forms.Binding("SiteInfoLine.Localized") });
            label2.Triggers.Add(dataTrigger6);
            grid.Children.Add(label2);

            global::Xamarin.Forms.Frame frame = new global::Xamarin.Forms.Frame();
            global::Xamarin.Forms.Grid.SetRowSpan(frame, 2);
            global::Xamarin.Forms.Grid.SetColumn(frame, 2);
            frame.VerticalOptions = global::Xamarin.Forms.LayoutOptions.Center;
            frame.CornerRadius = 17F;
            frame.WidthRequest = 35D;
            frame.HeightRequest = 35D;
            frame.Padding = new global::Xamarin.Forms.Thickness(0D);
            frame.SetBinding(global::Xamarin.Forms.VisualElement.IsVisibleProperty, new global::Xamarin.Forms.Binding("Site.RootDrawing.HasChildren"));
            frame.SetDynamicResource(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, "SitelistBackground");
            frame.SetDynamicResource(global::Xamarin.Forms.Frame.BorderColorProperty, "SitelistTitleText");

            string doneStr = "\uF078";
            global::Xamarin.Forms.Label label3 = new global::Xamarin.Forms.Label();
            label3.SetValue(SiteItemView.ChildStackProperty, stackLayout);
            label3.Text = doneStr;
            label3.SetDynamicResource(global::Xamarin.Forms.Label.TextColorProperty, "SitelistPrimaryText");
            label3.FontFamily = ((string)(AppResource("FASolid")));
            label3.FontSize = 20D;
            label3.Padding = new global::Xamarin.Forms.Thickness(0D);
            label3.Margin = new global::Xamarin.Forms.Thickness(0D);
            label3.VerticalOptions = global::Xamarin.Forms.LayoutOptions.Center;
            label3.HorizontalOptions = global::Xamarin.Forms.LayoutOptions.Center;
            label3.TranslationX = 1D;
            label3.TranslationY = 1D;
            global::Xamarin.Forms.TapGestureRecognizer tapGestureRecognizer1 = new global::Xamarin.Forms.TapGestureRecognizer();
            tapGestureRecognizer1.Tapped += this.Chevron_Tapped;
            label3.GestureRecognizers.Add(tapGestureRecognizer1);
            frame.Content = label3;
            grid.Children.Add(frame);

            global::Xamarin.Forms.Grid.SetRow(stackLayout, 2);
            global::Xamarin.Forms.Grid.SetColumn(stackLayout, 1);
            global::Xamarin.Forms.Grid.SetColumnSpan(stackLayout, 2);
            stackLayout.SetBinding(global::Xamarin.Forms.BindableLayout.ItemsSourceProperty, new global::Xamarin.Forms.Binding("Site.RootDrawing.Children"));
            global::Xamarin.Forms.BindableLayout.SetItemTemplate(stackLayout, dataTemplate);
            stackLayout.Margin = new global::Xamarin.Forms.Thickness(0D);
            stackLayout.Spacing = 0D;
            stackLayout.IsVisible = false;
            grid.Children.Add(stackLayout);

            global::Xamarin.Forms.BoxView boxView1 = new global::Xamarin.Forms.BoxView();
            global::Xamarin.Forms.Grid.SetRow(boxView1, 3);
            global::Xamarin.Forms.Grid.SetColumnSpan(boxView1, 3);
            boxView1.HeightRequest = 1D;
            boxView1.VerticalOptions = global::Xamarin.Forms.LayoutOptions.End;
            boxView1.SetDynamicResource(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, "DividerColorLight");
            grid.Children.Add(boxView1);

            this.Content = grid;
        }
    }
}
