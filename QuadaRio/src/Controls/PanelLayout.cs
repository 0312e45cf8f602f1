/*
 * Arranges the visible children in a grid of equal-width columns, filling it row by row, with as
 * many columns as fit the width at the minimum column width. OnMeasure and LayoutChildren both
 * call PrepareLayout. It counts the columns, measures each child at the column width, and records
 * each row's tallest minimum and requested heights. OnMeasure adds up those rows, and
 * LayoutChildren places the children from them. Any property change invalidates the measure, so
 * the grid is recomputed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace QuadaRio.Controls
{
    public class PanelLayout : Layout<View>
    {
        public static readonly BindableProperty MinColumnWidthProperty =
            BindableProperty.Create(nameof(MinColumnWidth), typeof(double), typeof(PanelLayout), 100.0);

        public static readonly BindableProperty ColumnSpacingProperty =
            BindableProperty.Create(nameof(ColumnSpacing), typeof(double), typeof(PanelLayout), 5.0);

        public static readonly BindableProperty RowSpacingProperty =
            BindableProperty.Create(nameof(RowSpacing), typeof(double), typeof(PanelLayout), 5.0);

        public static readonly BindableProperty FillRowsProperty =
            BindableProperty.Create(nameof(FillRows), typeof(bool), typeof(PanelLayout), false);

        public double MinColumnWidth
        {
            get => (double)GetValue(MinColumnWidthProperty);
            set => SetValue(MinColumnWidthProperty, value);
        }

        public double ColumnSpacing
        {
            get => (double)GetValue(ColumnSpacingProperty);
            set => SetValue(ColumnSpacingProperty, value);
        }

        public double RowSpacing
        {
            get => (double)GetValue(RowSpacingProperty);
            set => SetValue(RowSpacingProperty, value);
        }

        public bool FillRows
        {
            get => (bool)GetValue(FillRowsProperty);
            set => SetValue(FillRowsProperty, value);
        }

        /// <summary>
        /// Runs for every property change, including the four bindable properties above, so a new
        /// column width, spacing or FillRows value starts a fresh measure and layout.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string property_name = null)
        {
            base.OnPropertyChanged(property_name);

            InvalidateMeasure();
        }

        /// <summary>
        /// Holds the results of one PrepareLayout pass. measures is indexed like the
        /// visible-children array, and rowMinimums and rowRequests have one entry per row.
        /// </summary>
        private struct LayoutInfo
        {
            public SizeRequest[] measures;

            public int nColumns;
            public double columnWidth;

            public int nRows;
            public double[] rowMinimums;
            public double[] rowRequests;
        }

        /// <summary>
        /// Hidden children take no cell. Measure and layout both rebuild this array, so cell
        /// indices stay in step with it.
        /// </summary>
        private IEnumerable<VisualElement> VisibleChildren => Children.Where(child => child.IsVisible);

        private LayoutInfo PrepareLayout(double width, double height, VisualElement[] children)
        {
            var layout = new LayoutInfo();

            // Every column needs MinColumnWidth plus one spacing except the last, so one spacing
            // is added to the width first; for width 330, spacing 5 and minimum 100, 335 / 105
            // gives 3 columns.
            layout.nColumns = (int)Math.Floor((width + ColumnSpacing) / (MinColumnWidth + ColumnSpacing));
            // Ensures at least one column when the space is too narrow, and no more columns than
            // children, so a few children spread over the full width.
            if (layout.nColumns < 1)
            {
                layout.nColumns = 1;
            }
            else if (layout.nColumns > children.Length)
            {
                layout.nColumns = children.Length;
            }
            // Shares the width equally once the gaps are removed: 3 columns give 335 / 3 - 5,
            // about 106.67 each. This is below MinColumnWidth only when the count was raised to
            // one column.
            layout.columnWidth = (width + ColumnSpacing) / layout.nColumns - ColumnSpacing;
            
            // Each child is measured against the column width and the full height, with margins
            // included.
            layout.measures = children.Select(child => child.Measure(layout.columnWidth, height, MeasureFlags.IncludeMargins)).ToArray();

            // Children fill rows left to right, so 7 children in 3 columns give 3 rows, and the
            // last row holds one child.
            layout.nRows = (int)Math.Ceiling(children.Length / (double)layout.nColumns);
            layout.rowMinimums = new double[layout.nRows];
            layout.rowRequests = new double[layout.nRows];

            for (int row = 0; row < layout.nRows; ++row)
            {
                double minimum = 0;
                double request = 0;

                for (int column = 0; column < layout.nColumns; ++column)
                {
                    int index = column + row * layout.nColumns;

                    // Stops at the end of a partial last row.
                    if (index == children.Length)
                    {
                        break;
                    }

                    // A row is as tall as its tallest child, taken separately for minimum and
                    // requested height.
                    minimum = Math.Max(minimum, layout.measures[index].Minimum.Height);
                    request = Math.Max(request, layout.measures[index].Request.Height);
                }

                layout.rowMinimums[row] = minimum;
                layout.rowRequests[row] = request;
            }

            return layout;
        }

        protected override SizeRequest OnMeasure(double width_constraint, double height_constraint)
        {
            var children = VisibleChildren.ToArray();
            // With nothing visible the base measure is used, which also keeps PrepareLayout from
            // working with zero columns.
            if (children.Length == 0)
            {
                return base.OnMeasure(width_constraint, height_constraint);
            }

            var layout = PrepareLayout(width_constraint, height_constraint, children);

            // With more than one row the grid uses the whole constraint width, so it asks for
            // exactly that.
            var width_minimum = width_constraint;
            var width_request = width_constraint;

            // A single row can be narrower: the widest child, but no less than MinColumnWidth,
            // sets every column. Two children 80 and 120 wide, with minimum 100 and spacing 5,
            // give 125 * 2 - 5 = 245.
            if (layout.nRows == 1)
            {
                width_minimum = layout.measures.Max(sr => Math.Max(MinColumnWidth, sr.Minimum.Width) + ColumnSpacing) * layout.nColumns - ColumnSpacing;
                width_request = layout.measures.Max(sr => Math.Max(MinColumnWidth, sr.Request.Width) + ColumnSpacing) * layout.nColumns - ColumnSpacing;
            }

            // Spacing falls only between rows, so n rows have n - 1 gaps, plus the vertical
            // padding.
            var vertical_spacing = RowSpacing * (layout.nRows - 1) + Padding.VerticalThickness;

            // Requested and minimum heights are summed separately from their own row arrays.
            return new SizeRequest(
                new Size(width_request, layout.rowRequests.Sum() + vertical_spacing),
                new Size(width_minimum, layout.rowMinimums.Sum() + vertical_spacing)
                );
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var children = VisibleChildren.ToArray();
            if (children.Length == 0)
            {
                return;
            }

            var layout = PrepareLayout(width, height, children);

            var row_y = y;
            for (int row = 0; row < layout.nRows; ++row)
            {
                // Each row advances by its requested height, not its minimum height.
                var row_height = layout.rowRequests[row];

                var column_x = x;
                for (int column = 0; column < layout.nColumns; ++column)
                {
                    var index = column + row * layout.nColumns;
                    if (index == children.Length)
                    {
                        break;
                    }

                    // With FillRows every child stretches to its row's height. Otherwise it keeps
                    // its own requested height, and a shorter child leaves empty space below it in
                    // the row.
                    var child_height = FillRows ? row_height : layout.measures[index].Request.Height;
                    var region = new Rectangle(column_x, row_y, layout.columnWidth, child_height);
                    // Places the child within its cell and lets the library apply the child's
                    // margins and layout options.
                    Xamarin.Forms.Layout.LayoutChildIntoBoundingRegion(children[index], region);

                    // Moves one column width plus one gap to the right.
                    column_x += layout.columnWidth + ColumnSpacing;
                }

                row_y += row_height + RowSpacing;
            }
        }
    }
}
