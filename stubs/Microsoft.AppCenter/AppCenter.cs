// Stand-in for Microsoft.AppCenter: no service to report to here, so start-up and the user id
// are written to the log.
using System;
using System.Linq;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        internal static string UserId { get; private set; }

        public static void Start(string appSecret, params Type[] services) =>
            Console.Error.WriteLine($"AppCenter: started with {string.Join(", ", services.Select(s => s.Name))}");

        public static void SetUserId(string userId)
        {
            UserId = userId;
            Console.Error.WriteLine($"AppCenter: user {userId ?? "(none)"}");
        }
    }
}
