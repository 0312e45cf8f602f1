/*
 * Forwards the system broadcast sent when this app's do-not-disturb policy access is granted or
 * revoked to NotificationAuthorizationService.ChangeCallback, if one is set.
 */
#nullable enable

using Android.App;
using Android.Content;
using QuadaRio.Droid.Services;

namespace QuadaRio.Droid
{
	[BroadcastReceiver(Enabled = true, Exported = false)]
	[IntentFilter(new[] { "android.app.action.NOTIFICATION_POLICY_ACCESS_GRANTED_CHANGED" })]
	public class DndChangeReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context? context, Intent? intent)
		{
			NotificationAuthorizationService.ChangeCallback?.Invoke();
		}
	}
}
