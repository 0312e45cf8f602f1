/*
 * Draws a spinning activity indicator with SkiaSharp as three concentric quarter-ring arcs, filled
 * in Color. Each paint schedules another redraw 30 ms later. The animation therefore runs while
 * the view is visible and IsRunning is true, and it stops at the first paint where either is
 * false. A change to Color drops the cached paint so that the next paint rebuilds it.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuadaRio.Controls
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class X2ActivityIndicator : SKCanvasView
	{
		public bool IsRunning { get { return (bool)GetValue(IsRunningProperty); } set { SetValue(IsRunningProperty, value); } }

		public Color Color { get { return ((Color)GetValue(ColorProperty)); } set { SetValue(ColorProperty, value); } }

		public static readonly BindableProperty IsRunningProperty =
			BindableProperty.Create("IsRunning", typeof(bool), typeof(X2ActivityIndicator), true);

		public static readonly BindableProperty ColorProperty =
			BindableProperty.Create("Color", typeof(Color), typeof(X2ActivityIndicator), Color.Black);

		private SKPaint paint = null;

		public X2ActivityIndicator()
        {
			InitializeComponent();

			SetDynamicResource(ColorProperty, "ActivityIndicatorColor");
		}

		protected override void OnPropertyChanged(string property_name = null)
		{
			base.OnPropertyChanged(property_name);
			if (property_name == "Color")
				paint = null;

			if (IsVisible && IsRunning)
				InvalidateSurface();
		}

		protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
		{
			var canvas = e.Surface.Canvas;

			canvas.Clear();
			if (!IsVisible || !IsRunning)
				return;

			canvas.Scale(e.Info.Width / (float)Width, e.Info.Height / (float)Height);

			if (paint == null)
			{
				paint = new SKPaint
				{
					Style = SKPaintStyle.Fill,
					Color = Color.ToSKColor(),
					IsAntialias = true
				};
			}

			var now = DateTime.Now;
			// The angle gains 360 for every 3000 ms of the current minute, and 60 s is exactly 20
			// turns, so the wrap at each minute is seamless; at 1.5 s the angle is 180.
			var angle = ((now.Second * 1000 + now.Millisecond) / 3000f) * 360;

			float x = (float)Width / 2;
			float y = (float)Height / 2;
			// The radius minus one splits into seven strokes, giving rings from 2 to 3, 4 to 5 and
			// 6 to 7 strokes; a 50x50 view gives stroke 24/7 and an outer edge at 24.
			float stroke = ((Math.Min(x, y) - 1) / 7);

			var path = new SKPath();
			for (var i = 1; i <= 3; i++)
			{
				var inner_radius = stroke * i * 2;
				var outer_radius = inner_radius + stroke;
				var inner_rect = new SKRect(x - inner_radius, y - inner_radius, x + inner_radius, y + inner_radius);
				var outer_rect = new SKRect(x - outer_radius, y - outer_radius, x + outer_radius, y + outer_radius);
				// The inner ring turns three times as fast as the outer one and the middle ring
				// twice as fast, and the -90 starts each arc at the top.
				var start_angle = angle * (4 - i) - 90;
                path.ArcTo(inner_rect, start_angle, 90.0f, true);
                path.ArcTo(outer_rect, start_angle + 90, -90.0f, false);
            }

			canvas.DrawPath(path, paint);

			Device.StartTimer(TimeSpan.FromMilliseconds(30), () => { Device.BeginInvokeOnMainThread(InvalidateSurface); return false; });
		}
	}
}
