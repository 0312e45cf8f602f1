/*
 * Replaces the Android renderer for every Xamarin.Forms Entry so that the field's background is
 * tinted with the entry's text color. The tint is applied when an element attaches and again
 * whenever TextColor changes.
 */
using System.ComponentModel;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.OS;
using QuadaRio.Resources;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using Entry = Xamarin.Forms.Entry;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Entry), typeof(QuadaRio.Droid.CustomEntryRenderer))]

namespace QuadaRio.Droid
{
	public class CustomEntryRenderer : EntryRenderer
	{
		public CustomEntryRenderer(Context ctx) : base(ctx)
		{
		}

		private void UpdateColor(Entry? entry)
		{
			if (Control == null || entry == null)
			{
				return;
			}

			// API 21 and later tint through BackgroundTintList; older versions paint the
			// background drawable with a SrcAtop color filter.
			if ((int)Build.VERSION.SdkInt >= 21)
			{
				Control!.BackgroundTintList = ColorStateList.ValueOf(entry.TextColor.ToAndroid());
			}
			else
			{
				Control!.Background.SetColorFilter(entry.TextColor.ToAndroid(), PorterDuff.Mode.SrcAtop);
			}
		}

		protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
		{
			base.OnElementChanged(e);
			UpdateColor(e.NewElement);
		}

		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			base.OnElementPropertyChanged(sender, e);

			if (e.PropertyName == Entry.TextColorProperty.PropertyName)
			{
				UpdateColor(sender as Entry);
			}
		}
	}
}
