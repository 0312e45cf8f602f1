using System.Threading.Tasks;

namespace QuadaRio.Services
{
    /// <summary>
    /// Platform service (DependencyService) giving this device's push notification token.
    /// </summary>
    public interface IPushTokenProvider
    {
        Task<string> GetPushToken();
    }
}
