/*
 * Adds nothing to the Xamarin.Forms DatePicker it derives from.
 */
namespace QuadaRio.Controls
{
    public class X2DatePicker : Xamarin.Forms.DatePicker
    {
        public X2DatePicker()
        {

        }
    }
}
