using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace QuadaRio.Plots
{
	/// <summary>
	/// Arc gauge control showing temperature and humidity.
	/// </summary>
	public class ClimateGauge : PlotBase
	{
		/// <summary>Identifies the Temperature bindable property. </summary>
		public static readonly Xamarin.Forms.BindableProperty TemperatureProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( Temperature ), typeof( float? ), typeof( ClimateGauge ), default( float? ) );
		/// <summary>Gets or sets the temperature value in Celsius for the climate gauge.</summary>
		public float? Temperature
		{
			get => (float?) GetValue( TemperatureProperty );
			set => SetValue( TemperatureProperty, value );
		}

		/// <summary>Identifies the Humidity bindable property. </summary>
		public static readonly Xamarin.Forms.BindableProperty HumidityProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( Humidity ), typeof( float? ), typeof( ClimateGauge ), default( float? ) );
		/// <summary>Gets or sets the humidity value in percent for the climate gauge.</summary>
		public float? Humidity
		{
			get => (float?) GetValue( HumidityProperty );
			set => SetValue( HumidityProperty, value );
		}

		/// <summary>Identifies the ArcThickness bindable property.</summary>
		public static readonly Xamarin.Forms.BindableProperty ArcThicknessProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( ArcThickness ), typeof( float ), typeof( ClimateGauge ), 15f );
		/// <summary>Gets or sets the thickness of the gauge arcs.</summary>
		public float ArcThickness
		{
			get => (float) GetValue( ArcThicknessProperty );
			set => SetValue( ArcThicknessProperty, value );
		}

		/// <summary>Identifies the ArcSpacing bindable property.</summary>
		public static readonly Xamarin.Forms.BindableProperty ArcSpacingProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( ArcSpacing ), typeof( float ), typeof( ClimateGauge ), 2f );
		/// <summary>Gets or sets the spacing between the two arcs.</summary>
		public float ArcSpacing
		{
			get => (float) GetValue( ArcSpacingProperty );
			set => SetValue( ArcSpacingProperty, value );
		}

		/// <summary>Identifies the InnerPadding bindable property.</summary>
		public static readonly Xamarin.Forms.BindableProperty InnerPaddingProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( InnerPadding ), typeof( float ), typeof( ClimateGauge ), 5f );
		/// <summary>Gets or sets the inner padding for the value text.</summary>
		public float InnerPadding
		{
			get => (float) GetValue( InnerPaddingProperty );
			set => SetValue( InnerPaddingProperty, value );
		}

		/// <summary>Identifies the TemperatureColors bindable property.</summary>
		public static readonly Xamarin.Forms.BindableProperty TemperatureColorsProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( TemperatureColors ), typeof( Xamarin.Forms.Color[] ), typeof( ClimateGauge ), default( Xamarin.Forms.Color[] ) );
		/// <summary>Gets or sets the temperature gradient colors.</summary>
		public Xamarin.Forms.Color[] TemperatureColors
		{
			get => (Xamarin.Forms.Color[]) GetValue( TemperatureColorsProperty );
			set => SetValue( TemperatureColorsProperty, value );
		}

		/// <summary>Identifies the HumidityColors bindable property.</summary>
		public static readonly Xamarin.Forms.BindableProperty HumidityColorsProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( HumidityColors ), typeof( Xamarin.Forms.Color[] ), typeof( ClimateGauge ), default( Xamarin.Forms.Color[] ) );
		/// <summary>Gets or sets the humidity gradient colors.</summary>
		public Xamarin.Forms.Color[] HumidityColors
		{
			get => (Xamarin.Forms.Color[]) GetValue( HumidityColorsProperty );
			set => SetValue( HumidityColorsProperty, value );
		}

		/// <summary>Identifies the Label bindable property.</summary>
		public static readonly Xamarin.Forms.BindableProperty LabelProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( Label ), typeof( string ), typeof( ClimateGauge ), default( string ) );
		/// <summary>Gets or sets the name for the gauge to be displayed in the bottom.</summary>
		public string Label
		{
			get => (string) GetValue( LabelProperty );
			set => SetValue( LabelProperty, value );
		}

		/// <summary>Identifies the TargetTemperature bindable property.</summary>
		public static readonly Xamarin.Forms.BindableProperty TargetTemperatureProperty =
			Xamarin.Forms.BindableProperty.Create( nameof( TargetTemperature ), typeof( float? ), typeof( ClimateGauge ), default( float? ) );
		/// <summary>Gets or sets the target temperature for the climate gauge.</summary>
		public float? TargetTemperature
		{
			get => (float?) GetValue( TargetTemperatureProperty );
			set => SetValue( TargetTemperatureProperty, value );
		}


		/// <summary>
		/// Constructs the climate gauge.
		/// </summary>
		public ClimateGauge()
		{
			// Set default colors
			SetDynamicResource( TemperatureColorsProperty, "TemperatureColors" );
			// Dynamic resources let themes supply the gradients; when no resource is found the
			// values stay null and Paint falls back to built-in colors.
			SetDynamicResource( HumidityColorsProperty, "HumidityColors" );
		}


		/// <summary>Invalidates the skia canvas if a BindableProperty has changed.</summary>
		protected override void OnPropertyChanged( [CallerMemberName] string propertyName = null )
		{
			base.OnPropertyChanged( propertyName );
			// Any property change, including ones that don't affect drawing, triggers a full
			// redraw.
			InvalidateSurface();
		}


		/// <summary>
		/// These fields are set at the start of Paint and read by DrawValues and DrawLabel, so
		/// those methods must only run after Paint has computed them.
		/// </summary>
		private float outerRadius;
		private float innerRadius;


		/// <summary>Draws an arc for the temperature or humidity.</summary>
		/// <param name="canvas">The canvas to draw into.</param>
		/// <param name="from_rad">The beginning of the arc (radius).</param>
		/// <param name="to_rad">The end of the arc (radius).</param>
		/// <param name="value">The value to represent.</param>
		/// <param name="min">The minimum of the value.</param>
		/// <param name="max">The maximum of the value.</param>
		/// <param name="colors">The colors to use for the band.</param>
		/// <param name="target_value">An optional value to show as target value.</param>
		private void DrawArc( SKCanvas canvas, float from_rad, float to_rad, float? value, float min, float max, Xamarin.Forms.Color[] colors, float? target_value = null )
		{
			float cx = (float) Width / 2, cy = (float) Height / 2;

			canvas.Save();
			// Rotating by -225 degrees puts angle 0 at the lower left, so the 270 degree sweep
			// runs clockwise over the top and leaves a 90 degree gap at the bottom for the label.
			canvas.RotateDegrees( -225f, cx, cy );

			// Setup paints for the arc
			SKPaint paint_band_background = new SKPaint()
			{
				Color = SKColors.LightGray,
				Style = SKPaintStyle.Fill,
				IsAntialias = true
			};

			SKPaint paint_band = new SKPaint()
			{
				Style = SKPaintStyle.Fill,
				IsAntialias = true
			};
			// The sweep gradient spans 0 to 270 degrees in the rotated frame, so the first color
			// sits at the start of the arc and the last at its end; Clamp holds the end colors
			// past that range.
			paint_band.Shader = SKShader.CreateSweepGradient( new SKPoint( cx, cy ), colors.Select( color => color.ToSKColor() ).ToArray(), SKShaderTileMode.Clamp, 0, 270f );

			SKPaint paint_border = new SKPaint()
			{
				Color = SKColors.Black.WithAlpha( 127 ),
				Style = SKPaintStyle.Fill,
				IsAntialias = true,
				MaskFilter = SKMaskFilter.CreateBlur( SKBlurStyle.Normal, 2f ),
				BlendMode = SKBlendMode.DstOver
			};

			// Calculate arc paths
			SKRect rect_inner = new SKRect( cx - from_rad, cy - from_rad, cx + from_rad, cy + from_rad );
			SKRect rect_outer = new SKRect( cx - to_rad, cy - to_rad, cx + to_rad, cy + to_rad );

			SKPath arc_background = new SKPath();
			// The path runs along the from_rad circle forward and back along the to_rad circle, so
			// the two arcs close into a ring segment that can be filled.
			arc_background.ArcTo( rect_inner, 0f, 270f, true );
			arc_background.ArcTo( rect_outer, 270f, -270f, false );
			arc_background.Close();

			// Maps the value linearly onto 0..270 degrees; for temperature with min 0 and max 30,
			// a reading of 21 gives 270 * 21 / 30 = 189 degrees. A null value draws an empty band.
			float arc_angle = 270f * ( ( value ?? 0f ) - min ) / ( max - min );
			// Values outside min..max are clamped so the band never runs past either end of the
			// background arc.
			if ( arc_angle < 0f )
				arc_angle = 0f;
			if ( arc_angle > 270f )
				arc_angle = 270f;

			SKPath arc_band = new SKPath();
			arc_band.ArcTo( rect_inner, 0f, arc_angle, true );
			arc_band.ArcTo( rect_outer, arc_angle, -arc_angle, false );
			arc_band.Close();

			// Draw arcs
			canvas.DrawPath( arc_background, paint_band_background );
			canvas.DrawPath( arc_band, paint_band );
			if ( target_value != null )
			{
				SKPaint paint_target = new SKPaint()
				{
					Color = SKColors.Black,
					Style = SKPaintStyle.Stroke,
					IsAntialias = true,
					StrokeWidth = 2f
				};

				// Same mapping as the band angle, converted to radians; the target is not clamped,
				// so the check below skips it when it falls on or outside either end of the arc.
				double target_angle = 270f * (target_value.Value - min) / (max - min) / 180f * Math.PI;
				if ( target_angle > 0 && target_angle < 3.0f/2.0f * Math.PI )
				{
					// These coordinates are in the rotated frame set up above, so the tick lines
					// up with the band angles.
					float x1 = cx + (float) Math.Cos( target_angle ) * from_rad;
					float y1 = cy + (float) Math.Sin( target_angle ) * from_rad;
					float x2 = cx + (float) Math.Cos( target_angle ) * to_rad;
					float y2 = cy + (float) Math.Sin( target_angle ) * to_rad;
					canvas.DrawLine( x1, y1, x2, y2, paint_target );
				}
			}
			// DstOver draws the blurred shadow behind the pixels already painted, so it shows only
			// around the arc and does not darken the band or the target tick.
			canvas.DrawPath( arc_background, paint_border );

			// Restores the rotation so that later text is drawn upright.
			canvas.Restore();
		}

		/// <summary>
		/// Draws the temperature and humidity values into the gauge.
		/// </summary>
		/// <param name="canvas">The canvas to paint into.</param>
		private void DrawValues( SKCanvas canvas )
		{
			// NaN is treated the same as a missing reading and shown as a dash.
			string temperature_text = Temperature == null || Single.IsNaN(Temperature.Value) ? "-" : $"{Temperature:F1}\u00B0C";
			string humidity_text = Humidity == null || Single.IsNaN( Humidity.Value ) ? "-" : $"{Humidity:F0}%";

			float target_radius = innerRadius - InnerPadding;

			SKPaint text_paint = new SKPaint()
			{
				Color = this.TextColor.ToSKColor(),
				Typeface = SKTypeface.Default,
				TextSize = target_radius,
				Style = SKPaintStyle.Fill,
				IsAntialias = true,
				IsAutohinted = true,
				TextAlign = SKTextAlign.Center
			};

			// NOTE: The text should be tight on the circle arc, so the distance from the
			// text corner to the center is measured and the size is scaled proportionally
			// to get it to fit inside.
			float guess_good_text_size( string text )
			{
				// Get minimum distance
				float width = text_paint.MeasureText( text ) / 2f;
				// The height uses the text size as a rough ascent plus a small margin, since a
				// centred line's corner sits half the width out and about one text size above or
				// below the centre.
				float height = text_paint.TextSize + 2f;
				// This is the distance from the centre to the text's outer corner; scaling the
				// size by target_radius / dist puts that corner on the inner circle.
				float dist = (float) Math.Sqrt( width * width + height * height );

				// Scale and return
				return text_paint.TextSize * target_radius / dist;
			}

			// Calculate text size
			float textSize = Math.Min( guess_good_text_size( temperature_text ), guess_good_text_size( humidity_text ) );
			// A cap of 20 keeps the text from growing without limit on large gauges.
			textSize = Math.Min( textSize, 20f );
			text_paint.TextSize = textSize;

			float cx = (float) Width / 2, cy = (float) Height / 2;

			// Temperature sits on a baseline just above the centre and humidity hangs just below
			// it, so the pair stays vertically centred.
			canvas.DrawText( temperature_text, cx, cy - 2, text_paint );
			canvas.DrawText( humidity_text, cx, cy + 2 + text_paint.TextSize, text_paint );
		}

		/// <summary>
		/// Draws the label into the gauge.
		/// </summary>
		/// <param name="canvas">The canvas to paint it into.</param>
		private void DrawLabel( SKCanvas canvas )
		{
			SKPaint paint_label = new SKPaint()
			{
				Color = this.TextColor.ToSKColor(),
				Typeface = SKTypeface.Default,
				TextSize = ( outerRadius - innerRadius ) / 2,
				Style = SKPaintStyle.Fill,
				IsAntialias = true,
				IsAutohinted = true,
				TextAlign = SKTextAlign.Center
			};
			// The label is drawn 15 units above the bottom edge, inside the gap the arcs leave
			// open.
			canvas.DrawText( Label, (float) Width / 2, (float) Height - 15, paint_label );
		}


		/// <summary>Draw the plot on the target canvas.</summary>
		/// <param name="canvas">The skia canvas to draw the plot onto.</param>
		protected override void Paint( SKCanvas canvas )
		{
			// Calculate sizes
			outerRadius = (float) Math.Min( Width, Height ) / 2 - 2;
			// The two arcs, each ArcThickness wide and ArcSpacing apart, sit between innerRadius
			// and outerRadius. With the default 15 and 2 and outerRadius 100, innerRadius is 100 -
			// 30 - 2 = 68.
			innerRadius = outerRadius - ArcThickness * 2 - ArcSpacing;

			// Load colors
			Xamarin.Forms.Color[] temperature_colors = TemperatureColors ?? new Xamarin.Forms.Color[]
			{
				Xamarin.Forms.Color.Blue,
				Xamarin.Forms.Color.Red
			};

			// A null color array falls back here; a gradient needs at least two colors, so any
			// array that is supplied should have two or more.
			Xamarin.Forms.Color[] humidity_colors = HumidityColors ?? new Xamarin.Forms.Color[]
			{
				Xamarin.Forms.Color.White,
				Xamarin.Forms.Color.Blue
			};

			// Draw arcs
			DrawArc( canvas, outerRadius, outerRadius - ArcThickness, Temperature, 0, 30f, temperature_colors, TargetTemperature );
			// Humidity takes the inner ring from innerRadius outward, and temperature takes the
			// outer ring from outerRadius inward.
			DrawArc( canvas, innerRadius, innerRadius + ArcThickness, Humidity, 0f, 100f, humidity_colors );

			// Draw text
			DrawValues( canvas );
			// A blank or whitespace label skips drawing entirely.
			if ( !String.IsNullOrWhiteSpace( Label ) )
				DrawLabel( canvas );
		}
	}
}
