// Stand-in for the Microsoft.AppCenter packages: starting only records the app secret and services.
using System;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>The app secret given to Start, null before.</summary>
        public static string AppSecret { get; private set; }

        /// <summary>The services given to Start.</summary>
        public static Type[] Services { get; private set; } = new Type[0];

        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            Services = services;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>The analytics service, named when starting.</summary>
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    /// <summary>The crash report service, named when starting.</summary>
    public static class Crashes
    {
    }
}
