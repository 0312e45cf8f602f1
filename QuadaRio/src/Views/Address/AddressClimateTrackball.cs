/*
 * Shows the chart's trackball on a long press and hides it when the touch ends, in white label
 * text. Moves only redraw it while it is shown, except on UWP, where every move shows it. Show and
 * Hide keep the shared isActive flag in step.
 */
using Syncfusion.SfChart.XForms;
using Xamarin.Forms;

namespace QuadaRio.Views.Address
{
    public class AddressClimateTrackball : ChartTrackballBehavior
    {
        /// <summary>
        /// Set by Show and cleared by Hide, so OnTouchMove follows the finger only after a long
        /// press.
        /// </summary>
        private bool isActive = false;

        private void Show(float x, float y)
        {
            this.isActive = true;
            this.LabelStyle.TextColor = Color.White;

            // Clamps y into 0 to Chart.Height: -5 becomes 0, and 900 on a 600-high chart becomes
            // 600.
            if (y < 0f)
            {
                y = 0f;
            } else if (y > this.Chart.Height)
            {
                y = (float)this.Chart.Height;
            } 

            base.Show(x, y);
        }


        private void Hide()
        {
            this.isActive = false;

            base.Hide();
        }

        private void Toggle(float x, float y)
        {
            if (this.isActive)
            {
                this.Hide();
            } else
            {
                this.Show(x, y);
            }
        }


        /// <summary>
        /// Empty, and base is not called, so a double tap does nothing here.
        /// </summary>
        protected override void DoubleTap(float x, float y)
        {
        }

        protected override void OnLongPress(float x, float y)
        {
            this.Show(x, y);
        }

        protected override void OnTouchDown(float x, float y)
        {
        }

        protected override void OnTouchMove(float x, float y)
        {
            // On UWP, moves show the trackball even without a prior long press.
            if (this.isActive || Device.RuntimePlatform == Device.UWP)
            {
                this.Show(x, y);
            }
        }

        protected override void OnTouchUp(float x, float y)
        {
            this.Hide();
        }
    }
}
