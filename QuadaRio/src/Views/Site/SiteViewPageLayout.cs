/*
 * Lays out only the child at OffsetIndex, filling the layout's whole bounds, and hides every other
 * child. Measuring also uses only that child's size, so setting OffsetIndex forces a new measure
 * and layout pass.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace QuadaRio.Views.Site {
    [DesignTimeVisible(true)]
    public class SiteViewPageLayout : Layout<View> {

        public static readonly BindableProperty OffsetIndexProperty = BindableProperty.Create( "OffsetIndex", typeof( int ), typeof( SiteViewPageLayout ), 0, BindingMode.OneWay, propertyChanged: OffsetIndexChanged );
        public int OffsetIndex {
            get => (int) GetValue( OffsetIndexProperty );
            set => SetValue( OffsetIndexProperty, value );
        }

        static void OffsetIndexChanged(BindableObject obj, object old_value, object new_value) {
            if( obj is SiteViewPageLayout layout ) {
                // Both calls are needed because the visible child, and with it the measured size,
                // change with the index.
                layout.InvalidateMeasure();
                layout.InvalidateLayout();
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint) {
            // A negative index or one past the last child falls back to the base measure, and
            // LayoutChildren then hides every child.
            if( this.OffsetIndex < 0 || this.OffsetIndex >= this.Children.Count ) {
                return base.OnMeasure( widthConstraint, heightConstraint );
            }

            return this.Children[this.OffsetIndex].Measure( widthConstraint, heightConstraint );
        }

        protected override void LayoutChildren(double x, double y, double width, double height) {
            for( int index = 0 ; index < this.Children.Count ; ++index ) {
                var child = this.Children[index];
                if( index == this.OffsetIndex ) {
                    child.IsVisible = true;
                    LayoutChildIntoBoundingRegion( child, new Rectangle( x, y, width, height ) );
                } else {
                    child.IsVisible = false;
                }
            }
        }
    }
}
