/*
 * Full-screen alarm screen that wakes the device and shows over the lock screen. It fills its
 * texts from the extras bundle built by X2FirebaseService and flashes its background red. Its
 * button stops AlarmSoundService and reopens MainActivity with the same extras. Destroying the
 * activity also stops the sound, so the sound ends however the screen is left.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.ConstraintLayout.Widget;
using AndroidX.Core.Content;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;

namespace QuadaRio.Droid
{
	[Activity(
		Name = "com.bravalor.QuadaRio.Droid.AlarmActivity",
		Label = "AlarmActivity",
		Icon = "@mipmap/icon",
		Theme = "@style/MainTheme.Splash",
		LaunchMode = LaunchMode.SingleTop,
		ShowForAllUsers = true)
	]
	public class AlarmActivity : AppCompatActivity
	{
		/// <summary>
		/// Kept as a field so OnDestroy can detach the click handler.
		/// </summary>
		private Button? button;

		protected override void OnCreate(Bundle? bundle)
		{
			base.OnCreate(bundle);

			// Window features must be requested before SetContentView adds content, so this call
			// has to stay above it.
			RequestWindowFeature(WindowFeatures.NoTitle);

			// SetShowWhenLocked and SetTurnScreenOn exist from API 27. Older versions use window
			// flags instead, and those flags here also keep the screen on and make the window full
			// screen.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.OMr1)
			{
				SetShowWhenLocked(true);
				SetTurnScreenOn(true);
			}
			else
			{
				Window?.AddFlags(WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.TurnScreenOn | WindowManagerFlags.AllowLockWhileScreenOn | WindowManagerFlags.KeepScreenOn | WindowManagerFlags.Fullscreen);
			}

			SetContentView(Resource.Layout.AlarmActivity);

			Bundle? bundleExtras = Intent?.Extras;
			var title = bundleExtras?.GetString("title");
			var subTitles = bundleExtras?.GetStringArray("sub_title");
			var extras = bundleExtras?.GetStringArray("extra");

			var titleTextView = FindViewById<TextView>(Resource.Id.textViewMessageTitleAlarm);
			var subTitle1TextView = FindViewById<TextView>(Resource.Id.textViewSubtitle1);
			var subTitle2TextView = FindViewById<TextView>(Resource.Id.textViewSubtitle2);
			var extraTextView = FindViewById<TextView>(Resource.Id.textViewExtra);
			// Texts are set only when the title, the subtitle array and all four views exist;
			// otherwise the layout's own texts stay. Example: sub_title ["Zone open", "Check
			// site", "x"] fills the two subtitle views and drops the third entry.
			if (title is not null && subTitles is not null && titleTextView is not null && subTitle1TextView is not null && subTitle2TextView is not null && extraTextView is not null)
			{
				titleTextView.Text = title;
				subTitle1TextView.Text = subTitles.Length > 0 ? subTitles[0] : string.Empty;
				subTitle2TextView.Text = subTitles.Length > 1 ? subTitles[1] : string.Empty;
				// Only the first extra line is shown, and only here is the extra view made
				// visible.
				if (extras is not null && extras.Length > 0)
				{
					extraTextView.Text = extras[0];
					extraTextView.Visibility = ViewStates.Visible;
				}
			}

			var layout = FindViewById<ConstraintLayout>(Resource.Id.alarm_layout);
			// Two 250 ms frames alternate the two reds, giving a 500 ms cycle that an
			// AnimationDrawable repeats unless it is set to one-shot.
			var backgroundAnimation = new AnimationDrawable();
			backgroundAnimation.AddFrame(new ColorDrawable(new Color(ContextCompat.GetColor(ApplicationContext, Resource.Color.alarm_red))), 250);
			backgroundAnimation.AddFrame(new ColorDrawable(new Color(ContextCompat.GetColor(ApplicationContext, Resource.Color.alarm_red_fading))), 250);

			layout.SetBackground(backgroundAnimation);

			// Give a little bit of delay for the screen to go from dim to full on before starting animation
			new Handler(Looper.MyLooper()!).PostDelayed(() =>
			{
				backgroundAnimation.Start();
			}, 100);

			button = FindViewById<Button>(Resource.Id.buttonShowAlarm);
			if (button is not null)
			{
				button!.Click += SiteButtonClick;
				button!.Text = I18n.ShowAlarm;
			}
		}

		private void StopSoundService()
		{
			// This sends the stop action rather than calling StopService, so the service runs
			// ResetSettings and restores volume and do-not-disturb state.
			StartService(AlarmSoundService.GetStopIntent(this));
		}

		private void SiteButtonClick(object sender, EventArgs e)
		{
			StopSoundService();

			var intent = new Intent(this, typeof(MainActivity));
			// ClearTask with NewTask replaces whatever task MainActivity had, and the alarm's
			// extras (site, address, titles) are forwarded unchanged.
			intent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
			intent.PutExtras(Intent!.Extras!);
			StartActivity(intent);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Stopping here again ends the sound when the activity is left without pressing the
			// button.
			StopSoundService();

			if (Build.VERSION.SdkInt >= BuildVersionCodes.OMr1)
			{
				SetShowWhenLocked(false);
				SetTurnScreenOn(false);
			}
			else
			{
				Window?.ClearFlags(WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.TurnScreenOn | WindowManagerFlags.AllowLockWhileScreenOn | WindowManagerFlags.KeepScreenOn | WindowManagerFlags.Fullscreen);
			}

			if (button != null)
			{
				button!.Click -= SiteButtonClick;
			}
		}
	}
}
