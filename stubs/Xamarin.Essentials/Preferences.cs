// Stand-in for the Xamarin.Essentials package (Preferences, VersionTracking): values kept in JSON files under the local application data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    /// <summary>String settings kept in a JSON file, read and written on every call.</summary>
    public static class Preferences
    {
        internal static readonly object Gate = new object();

        internal static Dictionary<string, string> Load(string name)
        {
            var path = PathOf(name);
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>() : new Dictionary<string, string>();
        }

        internal static void Save(string name, Dictionary<string, string> values)
        {
            var path = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(values, Formatting.Indented));
        }

        static string PathOf(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), name + ".json");

        public static string Get(string key, string defaultValue)
        {
            lock (Gate)
                return Load("preferences").TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void Set(string key, string value)
        {
            lock (Gate)
            {
                var values = Load("preferences");
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                Save("preferences", values);
            }
        }

        public static void Clear()
        {
            lock (Gate)
                Save("preferences", new Dictionary<string, string>());
        }
    }

    /// <summary>Records each version and build the app was started with, in a file of its own (Preferences.Clear leaves it).</summary>
    public static class VersionTracking
    {
        static bool? firstLaunchEver;

        /// <summary>Starts tracking (the first use in a launch records it).</summary>
        public static void Track() => _ = IsFirstLaunchEver;

        public static bool IsFirstLaunchEver
        {
            get
            {
                lock (Preferences.Gate)
                {
                    if (firstLaunchEver == null)
                    {
                        var seen = Preferences.Load("versiontracking");
                        firstLaunchEver = seen.Count == 0;
                        seen[AppInfo.VersionString + "." + AppInfo.BuildString] = DateTime.UtcNow.ToString("o");
                        Preferences.Save("versiontracking", seen);
                    }
                    return firstLaunchEver.Value;
                }
            }
        }

        /// <summary>Ends this launch, as closing the app would: the next use records a new one (tests).</summary>
        public static void Relaunch() => firstLaunchEver = null;
    }

    /// <summary>The app's name and version, read from the entry assembly.</summary>
    public static class AppInfo
    {
        static AssemblyName App => (Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly).GetName();

        public static string VersionString => App.Version.ToString(3);

        public static string BuildString => App.Version.Revision.ToString();

        public static void ShowSettingsUI() => Console.WriteLine("[system] app settings opened");
    }
}
