/*
 * Shows a modal dialog with a countdown drawn as a colored arc using SkiaSharp, and closes the
 * dialog itself when the attached Duration value reaches zero. Each change to Duration runs
 * DurationPropertyChanged, which closes the dialog at zero and invalidates the canvas so that
 * OnPainting redraws the arc from the current value.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Syncfusion.SfChart.XForms;
using Xamarin.Essentials;
using Xamarin.Forms;
using QuadaRio.Controls;
using QuadaRio.ViewModels;

namespace QuadaRio.Views.Main
{
	public partial class TimedDialog : ModalDialog
	{
		/// <summary>
		/// Attached int property with a default of 60, which draws a full circle.
		/// </summary>
		public static readonly BindableProperty DurationProperty =
			BindableProperty.CreateAttached (
				"Duration", typeof (int), typeof (TimedDialog), 60, 
				BindingMode.OneWay, propertyChanged: DurationPropertyChanged);

		public TimedDialog ()
		{
			InitializeComponent ();
			ModalWidth = 600;
		}

		protected override void OnOk ()
		{
			Result = "";
		}

		public static int GetDuration (BindableObject target)
		{
			return (int)target.GetValue (DurationProperty);
		}

		public static void SetDuration (BindableObject target, int value)
		{
			target.SetValue (DurationProperty, value);
		}

		void OnPainting (object sender, SKPaintSurfaceEventArgs e)
		{
			int duration = GetDuration (this);
			SKSurface surface = e.Surface;
			SKCanvas canvas = surface.Canvas;
			// Above 40 gives green, 21–40 orange, 1–20 red, and zero or less gives an empty color.
			SKColor color = (duration > 40) ? SKColors.Green : (duration > 20) ? SKColors.Orange : (duration > 0) ? SKColors.Red : SKColor.Empty;

			SKPaint paint = new SKPaint 
			{
				IsAntialias = true,
				Style = SKPaintStyle.Stroke,
				StrokeWidth = 3,
				Color = color                
			};

			// Insets the rectangle 5 units from every edge of the canvas so the 3-wide stroke
			// stays inside the surface.
			SKRect rect = new SKRect 
			{
				Location = new SKPoint (5, 5), 
				Size = new SKSize (Canvas.CanvasSize.Width - 10, Canvas.CanvasSize.Height - 10) 
			};

			// Uses 6 degrees per unit, so 60 sweeps 360 and 15 sweeps 90.
			int angle = duration * 6;

			canvas.Clear ();
			// Starts at 270 degrees, the top of the oval, and sweeps clockwise by angle.
			canvas.DrawArc (rect, 270, angle, false, paint);
		}

		static void DurationPropertyChanged (BindableObject obj, object oldValue, object newValue)
		{
			TimedDialog dialog = (TimedDialog)obj;

			// At zero, OnOk sets Result to an empty string before Ok is called.
			if (GetDuration (dialog) == 0)
			{
				dialog.OnOk ();
				dialog.Ok ();
			}
			
            // Redraws after every change, including the change that closes the dialog.
            dialog.Canvas?.InvalidateSurface ();
		}
	}
}
