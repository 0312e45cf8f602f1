/*
 * Resolves a hover-cursor effect by the name BravaLor.HoverCursorEffect and exposes an attached
 * Cursor property, defaulting to Cursor.Pointer, which is read and written through GetCursor and
 * SetCursor.
 */
using Xamarin.Forms;

namespace QuadaRio.Controls.Effects
{
    public class HoverCursorEffect : RoutingEffect
    {
        public static readonly BindableProperty CursorProperty = BindableProperty.CreateAttached("Cursor", typeof(Cursor), typeof(HoverCursorEffect), Cursor.Pointer);

        public HoverCursorEffect() 
            : base("BravaLor.HoverCursorEffect")
        {
        }

        public static Cursor GetCursor(BindableObject view)
        {
            return (Cursor)view.GetValue(CursorProperty);
        }

        public static void SetCursor(BindableObject view, Cursor cursor)
        {
            view.SetValue(CursorProperty, cursor);
        }
    }
}
