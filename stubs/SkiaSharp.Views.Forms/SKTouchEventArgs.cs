// Stand-in for SkiaSharp.Views.Forms.SKTouchEventArgs and SKTouchAction: one touch on the canvas, in canvas pixels.
using System;

namespace SkiaSharp.Views.Forms
{
    public enum SKTouchAction
    {
        Pressed,
        Moved,
        Released,
        Cancelled,
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKPoint location)
        {
            Id = id;
            ActionType = type;
            Location = location;
        }

        public long Id { get; }
        public SKTouchAction ActionType { get; }
        public SKPoint Location { get; }
        public bool Handled { get; set; }
    }
}
