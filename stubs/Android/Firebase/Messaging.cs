// Stand-in for Firebase Cloud Messaging (Xamarin.Firebase.Messaging): this device's push token, and
// the messaging service that the Phone hands each push message (RemoteMessage) to.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public virtual void OnDeletedMessages()
        {
        }

        public sealed override IBinder OnBind(Android.Content.Intent intent) => null;
    }

    public class RemoteMessage : Java.Lang.Object
    {
        internal RemoteMessage(IDictionary<string, string> data) => Data = new Dictionary<string, string>(data);

        public IDictionary<string, string> Data { get; }
    }

    public class FirebaseMessaging : Java.Lang.Object
    {
        public static FirebaseMessaging Instance { get; } = new FirebaseMessaging();

        // Made when the app's process starts (Firebase's auto-init).
        internal string Token { get; set; }

        public Task<Java.Lang.Object> GetToken() =>
            Token == null ? Task.FromException<Java.Lang.Object>(new InvalidOperationException("FirebaseApp is not initialized"))
                          : Task.FromResult<Java.Lang.Object>(new Java.Lang.String(Token));
    }
}
