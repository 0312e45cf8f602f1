#nullable enable

using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using QuadaRio.Droid.Services;
using QuadaRio.Services;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(NotificationAuthorizationService))]

namespace QuadaRio.Droid.Services
{
	/// <summary>
	/// Critical alarms need do-not-disturb (notification policy) access, which the user grants in
	/// the system settings; DndChangeReceiver, registered while a request waits, reports each change
	/// through ChangeCallback.
	/// </summary>
	public class NotificationAuthorizationService : INotificationAuthorizationService
	{
		public static Action? ChangeCallback { get; private set; }

		// The system sends the access change to registered receivers alone, not to the manifest's.
		static DndChangeReceiver? receiver;

		public Task<bool> IsCriticalAuthorizedAsync()
		{
			// There is no do-not-disturb access to grant before API 23.
			if (Build.VERSION.SdkInt < BuildVersionCodes.M)
				return Task.FromResult(true);

			var notificationManager = Application.Context.GetSystemService(Context.NotificationService) as NotificationManager;
			return Task.FromResult(notificationManager?.IsNotificationPolicyAccessGranted == true);
		}

		public void RequestCriticalAuthorization(Action callback)
		{
			ChangeCallback = callback;
			if (receiver == null)
				Application.Context.RegisterReceiver(receiver = new DndChangeReceiver(),
					new IntentFilter(NotificationManager.ActionNotificationPolicyAccessGrantedChanged));
			var intent = new Intent(Android.Provider.Settings.ActionNotificationPolicyAccessSettings);
			Platform.CurrentActivity?.StartActivityForResult(intent, MainActivity.DND_REQUEST_CODE);
		}

		public void ClearCallback()
		{
			ChangeCallback = null;
			if (receiver != null)
				Application.Context.UnregisterReceiver(receiver);
			receiver = null;
		}
	}
}
