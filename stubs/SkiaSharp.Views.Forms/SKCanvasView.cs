// Stand-in for SkiaSharp.Views.Forms.SKCanvasView: the view is its own renderer. It paints through the real SkiaSharp
// into a raster surface of its laid-out size (one pixel per layout unit), whenever its size changes or
// InvalidateSurface is called while it is on the running app's pages, and keeps a snapshot of the last picture.
using System;
using System.Collections.Generic;
using SkiaSharp;
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    // The host's side of the view: touches from the screen come in here.
    public interface ISKCanvasViewController : IViewController
    {
        void OnTouch(SKTouchEventArgs e);
    }

    public class SKCanvasView : View, ISKCanvasViewController
    {
        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKCanvasView), false);

        // Touches whose press was not handled: the rest of their gesture is not delivered.
        readonly HashSet<long> refusedTouches = new HashSet<long>();
        bool painting;

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        public event EventHandler<SKPaintSurfaceEventArgs> PaintSurface;
        public event EventHandler<SKTouchEventArgs> Touch;

        public SKSize CanvasSize { get; private set; }

        // The picture of the last paint, or null before the first one.
        public SKImage Snapshot { get; private set; }

        public void InvalidateSurface()
        {
            int width = (int)Math.Round(Width), height = (int)Math.Round(Height);
            // Nothing to paint before layout; a repaint asked for while painting is the paint in progress.
            if (width <= 0 || height <= 0 || painting)
                return;
            // Off screen (its page was closed, or its app is gone): no renderer draws it.
            Element root = this;
            while (root.Parent != null)
                root = root.Parent;
            if (root != Application.Current)
                return;
            var info = new SKImageInfo(width, height);
            painting = true;
            try
            {
                using (var surface = SKSurface.Create(info))
                {
                    if (surface == null)
                        return;
                    CanvasSize = new SKSize(width, height);
                    OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
                    var old = Snapshot;
                    Snapshot = surface.Snapshot();
                    old?.Dispose();
                }
            }
            finally
            {
                painting = false;
            }
        }

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

        protected virtual void OnTouch(SKTouchEventArgs e) => Touch?.Invoke(this, e);

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            InvalidateSurface();
        }

        void ISKCanvasViewController.OnTouch(SKTouchEventArgs e)
        {
            if (!EnableTouchEvents)
                return;
            bool ends = e.ActionType == SKTouchAction.Released || e.ActionType == SKTouchAction.Cancelled;
            if (e.ActionType != SKTouchAction.Pressed && refusedTouches.Contains(e.Id))
            {
                if (ends)
                    refusedTouches.Remove(e.Id);
                return;
            }
            OnTouch(e);
            if (e.ActionType == SKTouchAction.Pressed && !e.Handled)
                refusedTouches.Add(e.Id);
        }
    }
}
