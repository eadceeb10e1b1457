// Stand-in for the Plugin.FirebasePushNotification package: no push server; the device gets a random token.
using System;

namespace Plugin.FirebasePushNotification
{
    /// <summary>Entry point of the push notification plugin.</summary>
    public static class CrossFirebasePushNotification
    {
        public static FirebasePushNotificationManager Current { get; } = new FirebasePushNotificationManager();
    }

    /// <summary>This device's push registration: a random token, issued at once.</summary>
    public class FirebasePushNotificationManager
    {
        public string Token { get; } = Guid.NewGuid().ToString("N");

        /// <summary>Raised when the token changes; the stand-in keeps one token, so never.</summary>
        public event EventHandler<FirebasePushNotificationTokenEventArgs> OnTokenRefresh;

        /// <summary>Subscribes to a topic; with no push server there is nothing to send.</summary>
        public void Subscribe(string topic)
        {
        }
    }

    public class FirebasePushNotificationTokenEventArgs : EventArgs
    {
        public string Token { get; set; }
    }
}
