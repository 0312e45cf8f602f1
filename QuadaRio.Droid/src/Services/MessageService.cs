using Android.App;
using Android.Widget;
using QuadaRio.Droid.Services;
using QuadaRio.Services;

[assembly: Xamarin.Forms.Dependency(typeof(MessageService))]

namespace QuadaRio.Droid.Services
{
	/// <summary>
	/// Shows messages as toasts; a toast has no title, so the title is not shown.
	/// </summary>
	public class MessageService : IMessageService
	{
		public void ShortAlert(string message, string title = null)
		{
			Toast.MakeText(Application.Context, message, ToastLength.Short).Show();
		}

		public void LongAlert(string message)
		{
			Toast.MakeText(Application.Context, message, ToastLength.Long).Show();
		}
	}
}
