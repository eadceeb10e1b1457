// Stand-in for the Plugin.LocalNotification package: showing a notification prints it to the console.
using System;
using System.Threading.Tasks;

namespace Plugin.LocalNotification
{
    public enum NotificationCategoryType
    {
        None,
        Alarm
    }

    /// <summary>A notification to show.</summary>
    public class NotificationRequest
    {
        public string Title { get; set; }

        public string Description { get; set; }

        public NotificationCategoryType CategoryType { get; set; }

        public iOSOptions iOS { get; } = new iOSOptions();

        /// <summary>How iOS shows the notification while the app is in front.</summary>
        public class iOSOptions
        {
            public bool HideForegroundAlert { get; set; }

            public bool PlayForegroundSound { get; set; }
        }
    }

    /// <summary>Shows notifications.</summary>
    public class NotificationCenter
    {
        public static NotificationCenter Current { get; } = new NotificationCenter();

        public Task<bool> Show(NotificationRequest request)
        {
            Console.WriteLine($"[notification] {request.Title}: {request.Description}");
            return Task.FromResult(true);
        }
    }
}
