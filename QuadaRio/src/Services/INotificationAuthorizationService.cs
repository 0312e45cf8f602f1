using System;
using System.Threading.Tasks;

namespace QuadaRio.Services
{
    /// <summary>
    /// Platform service (DependencyService) for the permission to post critical (alarm)
    /// notifications.
    /// </summary>
    public interface INotificationAuthorizationService
    {
        Task<bool> IsCriticalAuthorizedAsync();

        /// <summary>
        /// Asks for the permission; the callback runs when the user comes back from the request.
        /// </summary>
        void RequestCriticalAuthorization(Action callback);

        void ClearCallback();
    }
}
