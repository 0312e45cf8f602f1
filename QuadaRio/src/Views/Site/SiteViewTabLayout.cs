/*
 * Places visible children side by side in equal-width columns. Measuring sums each child's width
 * at its share of the space. Layout turns details on for every tab only if all of them can show
 * details at that size.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;

namespace QuadaRio.Views.Site
{
	[DesignTimeVisible(true)]
	public class SiteViewTabLayout : Layout<View>
	{
		/// <summary>
		/// Every visible child is cast to SiteViewTab, so another visible view type throws here.
		/// </summary>
		IEnumerable<SiteViewTab> VisibleChildren =>
			Children.Where(view => view.IsVisible).Cast<SiteViewTab>();

		protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
		{
			int visibleTabs = VisibleChildren.Count();

			if (visibleTabs == 0)
			{
				return base.OnMeasure(widthConstraint, heightConstraint);
			}

			double tabWidth = widthConstraint / visibleTabs;

			if (double.IsInfinity(heightConstraint))
			{
				// An unbounded height becomes -1, which is passed to each child and returned as
				// the height.
				heightConstraint = -1;
			}

			double width = 0;
			double minWidth = 0;

			foreach (SiteViewTab child in VisibleChildren)
			{
				SizeRequest sizeRequest = child.Measure(tabWidth, heightConstraint);

				minWidth += sizeRequest.Minimum.Width;
				width += sizeRequest.Request.Width;
			}

			return new SizeRequest(
				new Size(width, heightConstraint),
				new Size(minWidth, heightConstraint));
		}

		protected override void LayoutChildren(double x, double y, double width, double height)
		{
			int visibleTabs = VisibleChildren.Count();

			if (visibleTabs == 0)
			{
				return;
			}

			double tabWidth = width / visibleTabs;
			double tabLeft = x;
			// For example, 300 wide with 3 tabs gives 100 each, and one tab that can't show
			// details at 100 turns details off for all.
			bool isShowingDetails = VisibleChildren.All(tab => tab.CanShowDetails(tabWidth, height));

			foreach (SiteViewTab child in VisibleChildren)
			{
				var tabBounds = new Rectangle(tabLeft, y, tabWidth, height);

				tabLeft += tabWidth;

				child.ShowDetails = isShowingDetails;
				LayoutChildIntoBoundingRegion(child, tabBounds);
			}
		}
	}
}
