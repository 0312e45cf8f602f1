/*
 * Firebase Cloud Messaging service that turns push data into Android notifications. A message with
 * a critical status and no reset flag gets a high-priority notification on the alarm channel with
 * a full-screen AlarmActivity intent, and it starts AlarmSoundService. Any other message gets a
 * plain notification that opens MainActivity. CreateChannel must have run on API 26 and later,
 * since both builders name its channels. New tokens and dropped messages re-register the push
 * token from the main thread.
 */
using System;
using System.Collections.Generic;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.OS;
using AndroidX.Core.App;
using Firebase.Messaging;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using QuadaRio.API;
using QuadaRio.Resources;
using QuadaRio.Utils;
using QuadaRio.Utils.Extensions;

namespace QuadaRio.Droid
{
	[Service(Exported = false, DirectBootAware = true), IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
	public class X2FirebaseService : FirebaseMessagingService
	{
		// Also used by AlarmSoundService for its foreground notification.
		internal const string DefaultChannelID = "default_x2_channel";
		internal const string AlarmChannelID = "alarm";
		private const string AlarmSound = "siren";

		public static void CreateChannel(Context ctx)
		{
			// Channels exist only from API 26. Below that, the sound, vibration and lights set on
			// the alarm builder apply instead.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				try
				{
					var channelDefault = new NotificationChannel(DefaultChannelID, I18n.AndroidChannelDefault, NotificationImportance.Default)
					{
						Description = I18n.AndroidChannelDefaultDescription
					};

					channelDefault.EnableVibration(true);
					channelDefault.EnableLights(true);

					var alarmSoundAttr = new AudioAttributes.Builder()
						.SetUsage(AudioUsageKind.Notification)
						.Build();

					var channelAlarm = new NotificationChannel(AlarmChannelID, I18n.AndroidChannelAlarm, NotificationImportance.High)
					{
						Description = I18n.AndroidChannelAlarmDescription,
						LockscreenVisibility = NotificationVisibility.Public,
						LightColor = (int)Color.Red
					};

					channelAlarm.EnableLights(true);
					channelAlarm.EnableVibration(true);
					channelAlarm.SetSound(GetUriForSound(ctx, AlarmSound), alarmSoundAttr);
					channelAlarm.SetVibrationPattern(new long[] { 0, 100, 100 });
					// The alarm channel may sound through do-not-disturb. Once a channel exists,
					// Android keeps its sound and vibration settings even if this code changes
					// them.
					channelAlarm.SetBypassDnd(true);

					var mgr = (NotificationManager?)ctx.GetSystemService(NotificationService);
					mgr!.CreateNotificationChannel(channelDefault);
					mgr.CreateNotificationChannel(channelAlarm);

					X2Log.WriteLine("Created firebase channels");
				}
				catch (Exception ex)
				{
					// Failures are logged and reported, not thrown, so the caller carries on
					// without channels.
					X2Log.WriteLine("Failed to create default firebase channel");

					var properties = new Dictionary<string, string> { { "Category", "Firebase" } };
					X2Log.TrackError(ex, properties);
				}
			}
		}

		private static Android.Net.Uri GetUriForSound(Context ctx, string sound)
		{
			return Android.Net.Uri.Parse("android.resource://" + ctx.PackageName + "/raw/" + sound);
		}

		public override void OnNewToken(string token)
		{
			base.OnNewToken(token);
			// FCM calls in on a worker thread; the cloud takes requests only from the main thread.
			new Handler(Looper.MainLooper!).Post(() => Cloud.TryUpdatePushToken().FireAndForget());
			X2Log.WriteLine($"X2FirebaseService.OnNewToken : {token}");
		}

		public override void OnMessageReceived(RemoteMessage msg)
		{
			base.OnMessageReceived(msg);

			var data = new Dictionary<string, string>(msg.Data);
			var dataJson = JsonConvert.SerializeObject(data);
			X2Log.WriteLine($"X2FirebaseService.OnMessageReceived: {dataJson}");

			var ctx = Application.Context;

			var bundle = new Bundle();
			// A missing or non-numeric site_id stores 0.
			bundle.PutInt("site", int.TryParse(data.GetValueOrDefault("site_id", ""), out var siteId) ? siteId : 0);
			bundle.PutString("address", data.GetValueOrDefault("address", ""));

			var message = data.GetValueOrDefault("message", "");
			var subject = data.GetValueOrDefault("subject", "BravaLor");
			var title = data.GetValueOrDefault("title", "").Trim();
			// An empty or blank title falls back to the subject, which defaults to "BravaLor".
			title = string.IsNullOrEmpty(title) ? subject : title;

			var subTitle = data.GetValueOrDefault("sub_title", "").Trim();
			// A blank sub_title falls back to the message body.
			subTitle = string.IsNullOrEmpty(subTitle) ? message : subTitle;

			var status = data.GetValueOrDefault("status", "");
			var extra = data.GetValueOrDefault("extra", "");
			// A missing reset reads as "False", and any value that cannot be parsed also counts as
			// false.
			if (!bool.TryParse(data.GetValueOrDefault("reset", bool.FalseString), out var reset))
			{
				reset = false;
			}

			// Casting the tick count keeps only its low 32 bits, so the value may be negative. It
			// serves as the notification id, the alarm message id and the request code.
			var tick = (int)DateTime.Now.Ticks;
			NotificationCompat.Builder builder;

			if (!reset && AlarmLevelHelper.IsAlarmCritical(status))
			{
				// Create an alarm sound full screen activity
				bundle.PutString("title", status.StartsWith("prealarm") ? I18n.PreAlarm : QuadaRio.App.TranslateCode("status_" + status));
				bundle.PutInt("message_id", tick);
				// Splitting on ".\n" gives AlarmActivity its two subtitle lines: "Zone
				// open.\nCheck site" becomes ["Zone open", "Check site"].
				bundle.PutStringArray("sub_title", subTitle.Split(".\n"));
				bundle.PutStringArray("extra", extra.Split('\n'));

				var fullScreenIntent = new Intent(ctx, typeof(AlarmActivity));
				fullScreenIntent.SetFlags(ActivityFlags.ClearTop);
				fullScreenIntent.PutExtras(bundle);

				// Request code 0 with UpdateCurrent means a later alarm overwrites the extras of
				// an earlier full-screen intent that is still waiting.
				var fullScreenPendingIntent = PendingIntent.GetActivity(ctx, 0, fullScreenIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

				// For API >= 26 they use a notification crafted to play custom sound and full screen flag with updated status information
				builder = new NotificationCompat.Builder(ctx, AlarmChannelID)
					.SetContentTitle(title)
					.SetContentText(subTitle.Replace("\n", string.Empty))
					.SetSmallIcon(Resource.Drawable.ic_alarm)
					.SetColor((int)Color.Red)
					.SetColorized(true)
					.SetStyle(new NotificationCompat.DecoratedCustomViewStyle())
					.SetVibrate(new long[] { 0, 100, 100 })
					.SetLights((int)Color.Red, 100, 100)
					.SetSound(GetUriForSound(ctx, AlarmSound))
					.SetPriority(NotificationCompat.PriorityMax)
					.SetCategory(AlarmChannelID)
					.SetFullScreenIntent(fullScreenPendingIntent, true)
					.SetAutoCancel(true);

				// Start continuous alerting and eventually create a notification for our full screen intent instead
				AlarmSoundService.Start(tick);

				// The same tick is passed to the service, so its reset cancels this notification.
				// Swiping the notification away sends the stop intent, which restores the saved
				// settings.
				var dismissIntent = AlarmSoundService.GetStopIntent(ctx);
				builder.SetDeleteIntent(PendingIntent.GetService(ctx, 0, dismissIntent, PendingIntentFlags.Immutable));
			}
			else
			{
				var intent = new Intent(ctx, typeof(MainActivity));
				intent.SetFlags(ActivityFlags.ClearTop);
				intent.PutExtras(bundle);

				// Each notification's own request code keeps its extras apart from the other waiting ones.
				var pendingIntent = PendingIntent.GetActivity(ctx, tick, intent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

				builder = new NotificationCompat.Builder(ctx, DefaultChannelID)
					.SetContentTitle(title)
					.SetContentText(subTitle)
					.SetSmallIcon(Resource.Drawable.ic_alarm)
					.SetContentIntent(pendingIntent)
					.SetAutoCancel(true);
			}

			var notificationManager = (NotificationManager?)GetSystemService(NotificationService);
			// Notifying with id tick matches the message_id that the service later cancels.
			notificationManager?.Notify(tick, builder.Build());
		}

		public override void OnDeletedMessages()
		{
			base.OnDeletedMessages();
			// Dropped messages are handled like a new token: the token is sent again from the main
			// thread.
			new Handler(Looper.MainLooper!).Post(() => Cloud.TryUpdatePushToken().FireAndForget());
		}
	}
}
