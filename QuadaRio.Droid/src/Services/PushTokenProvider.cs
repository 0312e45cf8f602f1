using System.Threading.Tasks;
using Firebase.Messaging;
using QuadaRio.Droid.Services;
using QuadaRio.Services;

[assembly: Xamarin.Forms.Dependency(typeof(PushTokenProvider))]

namespace QuadaRio.Droid.Services
{
	/// <summary>
	/// This device's Firebase Cloud Messaging token, which the cloud sends push messages to.
	/// </summary>
	public class PushTokenProvider : IPushTokenProvider
	{
		public async Task<string> GetPushToken()
		{
			var token = await FirebaseMessaging.Instance.GetToken();
			return token.ToString();
		}
	}
}
