/*
 * Builds the climate panel entirely in code, binding gauges, charts, histograms and lists to the
 * view's binding context. Tapping a seven-day title doubles or restores its chart's height.
 */
namespace QuadaRio.Views.Site
{
    using Syncfusion.SfChart.XForms;
    using Xamarin.CommunityToolkit.Extensions;
    using Xamarin.Forms;

    public partial class Climate : ContentView
    {
        Climate Self;

        public Climate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 200 matches the seven-day chart's initial HeightRequest.
        /// </summary>
        private void ExpandClimateChart(object sender, System.EventArgs e) => ToggleExpanded(sender, 200d);

        /// <summary>
        /// 250 matches the child-area chart's initial HeightRequest.
        /// </summary>
        private void ExpandClimateChildChart(object sender, System.EventArgs e) => ToggleExpanded(sender, 250d);

        /// <summary>
        /// The tapped title sits above its chart in the frame's stack; the chart toggles between
        /// its normal height and twice that.
        /// </summary>
        private static void ToggleExpanded(object title, double normalHeight)
        {
            // Assumes each frame's stack holds the title at index 0 and the chart at index 1.
            var chart = ((StackLayout)((View)title).Parent).Children[1];
            // With normalHeight 200, 200 becomes 400 and 400 returns to 200.
            chart.HeightRequest = chart.HeightRequest > normalHeight ? normalHeight : normalHeight * 2;
        }

        /// <summary>
        /// Builds the panel in code; tapping either seven-day title expands its chart.
        /// </summary>
        private void InitializeComponent()
        {
            BindingBase Translate(string key) =>
                ((global::Xamarin.Forms.Xaml.IMarkupExtension<BindingBase>)new TranslateExtension { Text = key }).ProvideValue(null);

            MultiBinding TitleText(string stringFormat, params string[] keys)
            {
                var multiBinding = new MultiBinding { StringFormat = stringFormat };
                foreach (var key in keys)
                    multiBinding.Bindings.Add(Translate(key));
                multiBinding.Bindings.Add(new Binding("Parent.CurrentDrawingIndicatorString"));
                return multiBinding;
            }

            void SetLabelStyleColor(ChartLabelStyle labelStyle) =>
                ((global::Xamarin.Forms.Internals.IDynamicResourceHandler)labelStyle).SetDynamicResource(ChartLabelStyle.TextColorProperty, "PrimaryText");

            Self = this;

            var panel = new global::QuadaRio.Controls.PanelLayout
            {
                MinColumnWidth = Device.Idiom == TargetIdiom.Tablet || Device.Idiom == TargetIdiom.Desktop ? 400d : 300d,
            };
            panel.SetValue(global::Xamarin.Forms.Layout.PaddingProperty, new Thickness(10d));
            panel.SetValue(global::QuadaRio.Controls.PanelLayout.RowSpacingProperty, 20d);
            panel.SetValue(global::QuadaRio.Controls.PanelLayout.ColumnSpacingProperty, 20d);

            // Busy indicator
            var busyIndicator = new global::QuadaRio.Controls.X2ActivityIndicator { VerticalOptions = LayoutOptions.Center };
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "Site.UpdateSemaphore.IsBusy");
            panel.Children.Add(busyIndicator);

            // Current indoor and outdoor gauges
            var currentTitle = new global::QuadaRio.Views.Parts.TitleLabel();
            currentTitle.SetBinding(global::QuadaRio.Views.Parts.TitleLabel.TextProperty, TitleText("{0} {1}", "Average"));

            var gaugeGrid = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = 150 } },
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Star } },
            };

            var indoorGauge = new global::QuadaRio.Plots.ClimateGauge();
            indoorGauge.SetBinding(global::QuadaRio.Plots.ClimateGauge.TemperatureProperty, "MeanTemperature");
            indoorGauge.SetBinding(global::QuadaRio.Plots.ClimateGauge.TargetTemperatureProperty, "Site.TempSetPoint");
            indoorGauge.SetBinding(global::QuadaRio.Plots.ClimateGauge.HumidityProperty, "MeanHumidity");
            indoorGauge.SetBinding(global::QuadaRio.Plots.ClimateGauge.LabelProperty, Translate("config_outdoor_no"));
            indoorGauge.SetDynamicResource(global::QuadaRio.Plots.PlotBase.TextColorProperty, "PrimaryText");
            gaugeGrid.Children.Add(indoorGauge);

            var outdoorGauge = new global::QuadaRio.Plots.ClimateGauge();
            Grid.SetColumn(outdoorGauge, 1);
            outdoorGauge.SetBinding(global::QuadaRio.Plots.ClimateGauge.TemperatureProperty, "MeanOutdoorTemperature");
            outdoorGauge.SetBinding(global::QuadaRio.Plots.ClimateGauge.HumidityProperty, "MeanOutdoorHumidity");
            outdoorGauge.SetBinding(global::QuadaRio.Plots.ClimateGauge.LabelProperty, Translate("config_outdoor_yes"));
            outdoorGauge.SetDynamicResource(global::QuadaRio.Plots.PlotBase.TextColorProperty, "PrimaryText");
            gaugeGrid.Children.Add(outdoorGauge);

            var currentFrame = new Frame
            {
                Content = new StackLayout { Children = { currentTitle, gaugeGrid } },
            };
            panel.Children.Add(currentFrame);

            // Seven-day temperature chart
            var sevenDayTitle = new global::QuadaRio.Views.Parts.TitleLabel();
            sevenDayTitle.SetValue(global::QuadaRio.Views.Parts.TitleLabel.ExtraIconProperty, "\uf424");
            sevenDayTitle.SetDynamicResource(VisualElement.BackgroundColorProperty, "FrameBackground");
            sevenDayTitle.SetBinding(global::QuadaRio.Views.Parts.TitleLabel.TextProperty, TitleText("{0}, {1} {2}", "Average", "SevenDays"));
            var sevenDayTap = new TapGestureRecognizer();
            sevenDayTap.Tapped += ExpandClimateChart;
            sevenDayTitle.GestureRecognizers.Add(sevenDayTap);

            var climateChart = new global::QuadaRio.Plots.ClimateChart { HeightRequest = 200d };
            climateChart.SetDynamicResource(global::QuadaRio.Plots.ClimateChart.TempAxisColorProperty, "TemperatureColor");
            climateChart.SetDynamicResource(global::QuadaRio.Plots.ClimateChart.RhAxisColorProperty, "HumidityColor");
            // Each line takes its axis' colour; outdoor lines are dashed.
            global::QuadaRio.Plots.ClimateChartSeries Series(string path, string colorPath, params string[] labelKeys)
            {
                var series = new global::QuadaRio.Plots.ClimateChartSeries();
                series.SetBinding(global::QuadaRio.Plots.ClimateChartSeries.DataSourceProperty, path);
                series.SetBinding(global::QuadaRio.Plots.ClimateChartSeries.ColorProperty, new Binding(colorPath, source: climateChart));
                if (path.Contains("Outdoor"))
                    series.LinePattern = global::QuadaRio.Plots.LinePattern.LongDash;
                var label = new MultiBinding { StringFormat = "{0} ({1})" };
                foreach (var key in labelKeys)
                    label.Bindings.Add(Translate(key));
                series.SetBinding(global::QuadaRio.Plots.ClimateChartSeries.LabelProperty, label);
                return series;
            }
            climateChart.TempSeries = new System.Collections.ObjectModel.ObservableCollection<global::QuadaRio.Plots.ClimateChartSeries>
            {
                Series("SevenDaysMeanTemperature", "TempAxisColor", "extra_raw_temp", "config_outdoor_no"),
                Series("SevenDaysMeanOutdoorTemperature", "TempAxisColor", "extra_raw_temp", "config_outdoor_yes"),
            };
            climateChart.RhSeries = new System.Collections.ObjectModel.ObservableCollection<global::QuadaRio.Plots.ClimateChartSeries>
            {
                Series("SevenDaysMeanHumidity", "RhAxisColor", "extra_raw_humid", "config_outdoor_no"),
                Series("SevenDaysMeanOutdoorHumidity", "RhAxisColor", "extra_raw_humid", "config_outdoor_yes"),
            };

            var sevenDayFrame = new Frame
            {
                Content = new StackLayout { Children = { sevenDayTitle, climateChart } },
            };
            sevenDayFrame.SetBinding(VisualElement.IsVisibleProperty, "Has7DMeanData");
            panel.Children.Add(sevenDayFrame);

            // Temperature distribution
            var temperatureHistogram = new ClimateHistogram();
            temperatureHistogram.SetBinding(ClimateHistogram.ValuesProperty, "TemperatureHistogramItems");
            temperatureHistogram.SetValue(ClimateHistogram.MinValueProperty, 17d);
            temperatureHistogram.SetValue(ClimateHistogram.MaxValueProperty, 27d);
            temperatureHistogram.SetValue(ClimateHistogram.IntervalProperty, 1);
            temperatureHistogram.SetValue(ClimateHistogram.LabelIntervalProperty, 1);
            temperatureHistogram.SetValue(ClimateHistogram.WrongLabelsProperty, true);
            temperatureHistogram.SetValue(ClimateHistogram.ShowSpreadLabelsProperty, true);
            temperatureHistogram.SetDynamicResource(ClimateHistogram.ColorsProperty, "TemperatureColors");
            temperatureHistogram.SetBinding(ClimateHistogram.TextProperty, TitleText("{0} {1}", "TemperatureDistribution"));
            panel.Children.Add(temperatureHistogram);

            // Humidity distribution
            var humidityHistogram = new ClimateHistogram();
            humidityHistogram.SetBinding(ClimateHistogram.ValuesProperty, "HumidityHistogramItems");
            humidityHistogram.SetValue(ClimateHistogram.MaxValueProperty, 100d);
            humidityHistogram.SetValue(ClimateHistogram.IntervalProperty, 10);
            humidityHistogram.SetValue(ClimateHistogram.LabelIntervalProperty, 2);
            humidityHistogram.SetValue(ClimateHistogram.WrongLabelsProperty, true);
            humidityHistogram.SetDynamicResource(ClimateHistogram.ColorsProperty, "HumidityColors");
            humidityHistogram.SetBinding(ClimateHistogram.TextProperty, TitleText("{0} {1}", "HumidityDistribution"));
            panel.Children.Add(humidityHistogram);

            // Warmest list
            var warmestTitle = new global::QuadaRio.Views.Parts.TitleLabel();
            warmestTitle.SetDynamicResource(VisualElement.BackgroundColorProperty, "FrameBackground");
            warmestTitle.SetBinding(global::QuadaRio.Views.Parts.TitleLabel.TextProperty, TitleText("{0} {1}", "Warmest"));

            var warmestList = new global::QuadaRio.Plots.TopList { HeightRequest = 150d };
            warmestList.SetBinding(global::QuadaRio.Plots.TopList.ItemsProperty, "WarmestItems");
            warmestList.SetValue(global::QuadaRio.Plots.TopList.LabelTextSizeProperty, Device.GetNamedSize(NamedSize.Small, warmestList));
            warmestList.SetDynamicResource(global::QuadaRio.Plots.PlotBase.TextColorProperty, "PrimaryText");
            warmestList.SetBinding(global::QuadaRio.Plots.TopList.TargetValueProperty, "Site.TempSetPoint");

            var warmestFrame = new Frame
            {
                Content = new StackLayout { Children = { warmestTitle, warmestList } },
            };
            panel.Children.Add(warmestFrame);

            // Coldest list
            var coldestTitle = new global::QuadaRio.Views.Parts.TitleLabel();
            coldestTitle.SetDynamicResource(VisualElement.BackgroundColorProperty, "FrameBackground");
            coldestTitle.SetBinding(global::QuadaRio.Views.Parts.TitleLabel.TextProperty, TitleText("{0} {1}", "Coldest"));

            var coldestList = new global::QuadaRio.Plots.TopList { HeightRequest = 150d };
            coldestList.SetBinding(global::QuadaRio.Plots.TopList.ItemsProperty, "ColdestItems");
            coldestList.SetValue(global::QuadaRio.Plots.TopList.LabelTextSizeProperty, Device.GetNamedSize(NamedSize.Small, coldestList));
            coldestList.SetDynamicResource(global::QuadaRio.Plots.PlotBase.TextColorProperty, "PrimaryText");
            coldestList.SetBinding(global::QuadaRio.Plots.TopList.TargetValueProperty, "Site.TempSetPoint");

            var coldestFrame = new Frame
            {
                Content = new StackLayout { Children = { coldestTitle, coldestList } },
            };
            panel.Children.Add(coldestFrame);

            // Averages of the child areas
            var childrenTitle = new global::QuadaRio.Views.Parts.TitleLabel();
            childrenTitle.SetDynamicResource(VisualElement.BackgroundColorProperty, "FrameBackground");
            childrenTitle.SetBinding(global::QuadaRio.Views.Parts.TitleLabel.TextProperty, TitleText("{0}, {1} {2}", "Overview", "Average"));

            var childrenChart = new SfChart
            {
                HeightRequest = 150d,
                BackgroundColor = Color.Transparent,
            };

            var temperatureAxisLabelStyle = new ChartAxisLabelStyle();
            SetLabelStyleColor(temperatureAxisLabelStyle);
            var temperatureAxis = new NumericalAxis
            {
                Minimum = 0d,
                Maximum = 30d,
                Interval = 10d,
                ShowMajorGridLines = false,
                ShowMinorGridLines = false,
                LabelStyle = temperatureAxisLabelStyle,
            };
            childrenChart.Resources.Add("tempAxis", temperatureAxis);

            var humidityAxisLabelStyle = new ChartAxisLabelStyle();
            SetLabelStyleColor(humidityAxisLabelStyle);
            var humidityAxis = new NumericalAxis
            {
                Minimum = 0d,
                Maximum = 100d,
                Interval = 25d,
                OpposedPosition = true,
                ShowMajorGridLines = false,
                ShowMinorGridLines = false,
                LabelStyle = humidityAxisLabelStyle,
            };
            childrenChart.Resources.Add("rhAxis", humidityAxis);

            var categoryAxisLabelStyle = new ChartAxisLabelStyle();
            SetLabelStyleColor(categoryAxisLabelStyle);
            childrenChart.PrimaryAxis = new CategoryAxis
            {
                LabelsIntersectAction = AxisLabelsIntersectAction.MultipleRows,
                ShowMajorGridLines = false,
                LabelStyle = categoryAxisLabelStyle,
            };

            var temperatureSeries = new ColumnSeries
            {
                XBindingPath = "Name",
                YBindingPath = "Temperature",
                YAxis = temperatureAxis,
                DataMarker = new ChartDataMarker { LabelStyle = new DataMarkerLabelStyle { LabelFormat = "0.0'°C'" } },
            };
            temperatureSeries.SetBinding(ChartSeries.ItemsSourceProperty, "ChildAverages");
            childrenChart.Series.Add(temperatureSeries);

            var humiditySeries = new ColumnSeries
            {
                XBindingPath = "Name",
                YBindingPath = "Humidity",
                YAxis = humidityAxis,
                DataMarker = new ChartDataMarker { LabelStyle = new DataMarkerLabelStyle { LabelFormat = "0'%'" } },
            };
            humiditySeries.SetBinding(ChartSeries.ItemsSourceProperty, "ChildAverages");
            childrenChart.Series.Add(humiditySeries);

            childrenChart.ColorModel = new ChartColorModel { Palette = ChartColorPalette.Pineapple };

            var childrenFrame = new Frame
            {
                Content = new StackLayout { Children = { childrenTitle, childrenChart } },
            };
            childrenFrame.SetBinding(VisualElement.IsVisibleProperty, "Parent.CurrentDrawing.HasChildren");
            panel.Children.Add(childrenFrame);

            // Seven-day chart of the child areas
            var drawingTitle = new global::QuadaRio.Views.Parts.TitleLabel();
            drawingTitle.SetValue(global::QuadaRio.Views.Parts.TitleLabel.ExtraIconProperty, "\uf424");
            drawingTitle.SetDynamicResource(VisualElement.BackgroundColorProperty, "FrameBackground");
            drawingTitle.SetBinding(global::QuadaRio.Views.Parts.TitleLabel.TextProperty, TitleText("{0}, {1}, {2} {3}", "Overview", "Average", "SevenDays"));
            var drawingTap = new TapGestureRecognizer();
            drawingTap.Tapped += ExpandClimateChildChart;
            drawingTitle.GestureRecognizers.Add(drawingTap);

            var drawingChart = new ClimateDrawingChart { HeightRequest = 250d };
            drawingChart.SetBinding(ClimateDrawingChart.SetPointLineDataProperty, "SetPointLineData");

            var drawingFrame = new Frame
            {
                Content = new StackLayout { Children = { drawingTitle, drawingChart } },
            };
            drawingFrame.SetBinding(VisualElement.IsVisibleProperty, "Parent.CurrentDrawing.HasChildren");
            panel.Children.Add(drawingFrame);

            Content = panel;
        }
    }
}
