using QuadaRio.Droid.Services;
using QuadaRio.Services;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(CloseApp))]

namespace QuadaRio.Droid.Services
{
	/// <summary>
	/// Closes every activity of the app's task, as leaving with the back button does.
	/// </summary>
	public class CloseApp : ICloseApp
	{
		public void Close()
		{
			Platform.CurrentActivity?.FinishAffinity();
		}
	}
}
