/*
 * Gives the shared code a plain HttpClientHandler that sends and stores cookies through the given
 * container, so every handler made with one container shares its cookies.
 */
using System.Net;
using System.Net.Http;
using QuadaRio.Droid.Services;
using QuadaRio.Services;

[assembly: Xamarin.Forms.Dependency(typeof(NativeHttpMessageHandlerProvider))]

namespace QuadaRio.Droid.Services
{
	public class NativeHttpMessageHandlerProvider : INativeHttpMessageHandlerProvider
	{
		public HttpMessageHandler Get(CookieContainer cookies)
		{
			return new HttpClientHandler { CookieContainer = cookies };
		}
	}
}
