/*
 * Foreground service that keeps an alarm running and later restores the phone's sound settings.
 * The static Start(int) runs in the caller: it lifts do-not-disturb when allowed, raises the
 * notification volume, and passes the values it replaced to the service as extras. The service
 * keeps those values until a stop intent or its destruction calls ResetSettings, which restores
 * them and cancels the alarm notification. The sentinels -1, Unknown and null mark values that
 * have nothing to restore.
 */
using System;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using AndroidX.Core.App;
using Microsoft.AppCenter.Crashes;

namespace QuadaRio.Droid
{
	[Service]
	public class AlarmSoundService : Service
	{
		public const string ActionStartService = "X2_ACTION_START_PLAYBACK";
		public const string ActionStopService = "X2_ACTION_STOP_PLAYBACK";
		private const int ServiceId = 1000;
		private int previousVolume = -1;
		private int alarmMessageId = -1;
		private InterruptionFilter previousFilter;
		private NotificationManager.Policy? previousPolicy;

		public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
		{
			if (intent?.Action == ActionStartService)
			{
				if (intent.Extras != null)
				{
					var messageId = intent.Extras.GetInt("message_id", -1);
					// A newer alarm replaces the older one, so the previous alarm notification,
					// whose id is that alarm's message id, is cancelled.
					if (alarmMessageId != -1 && alarmMessageId != messageId)
					{
						(GetSystemService(NotificationService) as NotificationManager)?.Cancel(alarmMessageId);
					}
					alarmMessageId = messageId;

					// Saved values are taken only from the first start after a reset, because a
					// later Start(int) reads settings that are already raised. Example: volume 3
					// is raised to 12; a second alarm sends 12 as prev_volume, but 3 is kept.
					if (previousVolume == -1)
					{
						previousVolume = intent.Extras.GetInt("prev_volume", -1);
					}
					if (previousPolicy == null)
					{
						previousPolicy = intent.Extras!.GetParcelable("prev_policy") as NotificationManager.Policy;
					}
					if (previousFilter == InterruptionFilter.Unknown)
					{
						// A missing prev_filter reads as 0, which is InterruptionFilter.Unknown,
						// so nothing is restored.
						previousFilter = (InterruptionFilter)intent.Extras.GetInt("prev_filter");
					}
				}

				Start();
				return StartCommandResult.Sticky;
			}

			if (intent?.Action == ActionStopService)
			{
				ResetSettings();

				StopForeground(true);
				// StopSelfResult stops the service only if startId is the latest start request, so
				// a start that arrived in the meantime keeps it running.
				StopSelfResult(startId);
				return StartCommandResult.NotSticky;
			}

			return base.OnStartCommand(intent!, flags, startId);
		}

		public override IBinder? OnBind(Intent? intent)
		{
			return null;
		}

		private void Start()
		{
			// Tapping the foreground notification sends the stop intent.
			var stopPendingIntent = PendingIntent.GetService(this, 0, GetStopIntent(this), PendingIntentFlags.Immutable);

			var notification = new NotificationCompat.Builder(ApplicationContext, X2FirebaseService.DefaultChannelID)
				.SetContentTitle("BravaLor Alarm")
				.SetSmallIcon(Resource.Drawable.ic_alarm)
				.SetContentIntent(stopPendingIntent)
				.Build();

			// After StartForegroundService, Android requires StartForeground to be called
			// promptly, so every start request calls it.
			StartForeground(ServiceId, notification);
		}

		public static Intent GetStopIntent(Context ctx)
		{
			var intent = new Intent(ctx, typeof(AlarmSoundService));
			intent.SetAction(ActionStopService);

			return intent;
		}

		public static void Start(int messageId)
		{
			var ctx = Application.Context;
			var notificationManager = ctx.GetSystemService(NotificationService) as NotificationManager;

			// Requires an unrestricted notification policy filter _if_ the DND mode/do not disturb is active.
			var requiresDndCheck = Build.VERSION.SdkInt >= BuildVersionCodes.M && notificationManager != null &&
								   notificationManager.CurrentInterruptionFilter > InterruptionFilter.All;

			var hasDndAccess = requiresDndCheck && notificationManager?.IsNotificationPolicyAccessGranted == true;

			var previousFilter = InterruptionFilter.Unknown;
			NotificationManager.Policy? previousPolicy = null;
			var previousVolume = -1;
			// If do-not-disturb is on and the app has no policy access, nothing is changed, and
			// the sentinels sent below tell the service there is nothing to restore.
			if (!requiresDndCheck || hasDndAccess)
			{
				var audioManager = ctx.GetSystemService(AudioService) as AudioManager;
				if (audioManager != null)
				{
					if (hasDndAccess && notificationManager != null)
					{
						previousFilter = notificationManager.CurrentInterruptionFilter;
						previousPolicy = notificationManager.NotificationPolicy;

						notificationManager.SetInterruptionFilter(InterruptionFilter.All);
					}

					previousVolume = audioManager.GetStreamVolume(Stream.Notification);

					// The volume is set to 80% of the maximum, truncated, so a maximum of 15 gives
					// 12. Flags 0 shows no volume UI.
					var alarmVolume = audioManager.GetStreamMaxVolume(Stream.Notification) * 0.8;
					audioManager.SetStreamVolume(Stream.Notification, (int)alarmVolume, 0);
				}
			}

			var intent = new Intent(ctx, typeof(AlarmSoundService));
			intent.SetAction(ActionStartService);
			intent.PutExtra("message_id", messageId);
			intent.PutExtra("prev_filter", (int)previousFilter);
			intent.PutExtra("prev_policy", previousPolicy);
			intent.PutExtra("prev_volume", previousVolume);

			// From API 26, a service started from the background must go through
			// StartForegroundService.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				ctx.StartForegroundService(intent);
			}
			else
			{
				ctx.StartService(intent);
			}
		}

		private void ResetSettings()
		{
			var audioManager = GetSystemService(AudioService) as AudioManager;
			if (audioManager != null && previousVolume != -1)
			{
				audioManager.SetStreamVolume(Stream.Notification, previousVolume, 0);
			}

			if (GetSystemService(NotificationService) is NotificationManager notificationManager)
			{
				if (alarmMessageId != -1)
				{
					notificationManager.Cancel(alarmMessageId);
				}

				if (previousFilter != InterruptionFilter.Unknown)
				{
					notificationManager.SetInterruptionFilter(previousFilter);
				}

				if (previousPolicy != null)
				{
					notificationManager.NotificationPolicy = previousPolicy;
				}
			}

			// Resetting the sentinels lets the next start capture fresh values. It also makes a
			// second call, such as the one from OnDestroy after a stop, restore nothing.
			previousVolume = -1;
			alarmMessageId = -1;

			previousFilter = InterruptionFilter.Unknown;
			previousPolicy = null;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			ResetSettings();
		}
	}
}
