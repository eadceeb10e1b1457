using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using Acr.UserDialogs;
using ApiServer;
using Microsoft.AspNetCore.Builder;
using PhonePlatform;
using Plugin.BLE;
using Quavefen.Models;
using Quavefen.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Quavefen.Tests
{
    /// <summary>
    /// Starts the app as the host does: the platform stand-in, the back-end stand-in on loopback,
    /// a data folder of its own and the sample devices file.
    /// </summary>
    public static class AppHarness
    {
        public static string DataFolder;
        public static WebApplication Api;
        public static ApiStore Store => ApiServerHost.GetStore(Api);
        public static TextDialogs Dialogs => (TextDialogs)UserDialogs.Instance;

        [ModuleInitializer]
        internal static void Init()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "quavefen-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("QUAVEFEN_API_URL", url + "/");
            Environment.SetEnvironmentVariable("QUAVEFEN_BLE_DEVICES", Path.Combine(AppContext.BaseDirectory, "devices.json"));
            Api = ApiServerHost.StartAsync(url).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Launches the app on this thread; a fresh install when asked, else logged in as the seed's
        /// user when asked.
        /// </summary>
        public static App Launch(bool freshInstall = false, bool loggedIn = false)
        {
            // A new process: the last launch's BLE service is gone.
            if (BleService.GetValue(null) is BLEService old)
            {
                old.UnsubscribeAllEvents();
                old.DisposeCurrentInstance();
            }
            FormsPlatform.Init();
            UserDialogs.Instance = new TextDialogs();
            // An earlier launch is on record, so only a fresh install is a first launch.
            VersionTracking.Track();
            VersionTracking.Relaunch();
            if (freshInstall)
                File.Delete(Path.Combine(DataFolder, "versiontracking.json"));
            Preferences.Clear();
            if (loggedIn)
                LogIn("user@example.com", "password1");
            DependencyService.Register<IDeviceOrientationService, LocationOn>();
            var app = new App();
            app.SendStart();
            Pump(() => FormsPlatform.VisiblePages.Count > 0);
            MessagingCenter.Send<object>(new object(), "LaunchscreenPageLoaded");
            return app;
        }

        public static readonly FieldInfo BleService = typeof(BLEService).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// The sample radio, no row in the app's database, nothing of the seed user's on the back end
        /// but its account with the seed password.
        /// </summary>
        public static void Reset()
        {
            SimulatedRadio.Reset();
            using (var db = new SQLite.SQLiteConnection(Constants.databasePath, Constants.flags))
                foreach (var type in new[] { typeof(DBDeviceModel), typeof(DBSonicModel), typeof(DBConsumptionEventModel) })
                {
                    db.CreateTable(type);
                    db.DeleteAll(db.GetMapping(type));
                }
            lock (Store.Sync)
            {
                Store.Users.Single(u => u.Id == 1).Password = "password1";
                Store.Devices.RemoveAll(d => d.CustomerID == "1");
                Store.Pods.RemoveAll(p => p.UserID == 1);
                Store.ConsumptionEvents.RemoveAll(e => e.UserID == 1);
            }
        }

        public static void LogIn(string email, string password)
        {
            var token = Store.IssueToken(Store.Users.Single(u => u.Email == email && u.Password == password).Id);
            Preferences.Set("bearerToken", token.Token);
            Preferences.Set("userID", Store.Users.Single(u => u.Email == email).Id.ToString());
        }

        /// <summary>Runs the main thread until the condition holds (10 s at most).</summary>
        public static bool Pump(Func<bool> condition, int seconds = 10) => FormsPlatform.RunUntil(condition, TimeSpan.FromSeconds(seconds));

        /// <summary>The page on top of the screen, once it is a T.</summary>
        public static T WaitFor<T>() where T : Page
        {
            Assert.True(Pump(() => FormsPlatform.VisiblePages.LastOrDefault() is T), "expected " + typeof(T).Name + ", seen " + FormsPlatform.VisiblePages.LastOrDefault()?.GetType().Name);
            return (T)FormsPlatform.VisiblePages.Last();
        }

        /// <summary>Waits for a dialog, checks its text and presses a button (null cancels).</summary>
        public static void Answer(string expectedText, string button)
        {
            Assert.True(Pump(() => Dialogs.Open != null), "no dialog opened");
            Assert.Contains(expectedText, Dialogs.Open.Title + " " + Dialogs.Open.Message);
            Dialogs.Open.Answer(button);
        }

        /// <summary>The visible label and button texts of a page, in order.</summary>
        public static List<string> Texts(Element element)
        {
            var texts = new List<string>();
            foreach (var child in element.LogicalChildren.Where(c => c is not VisualElement { IsVisible: false }))
            {
                if (((child as Label)?.Text ?? (child as Button)?.Text) is { Length: > 0 } text)
                    texts.Add(text);
                texts.AddRange(Texts(child));
            }
            return texts;
        }

        sealed class LocationOn : IDeviceOrientationService
        {
            public bool IsLocationServiceEnabled() => true;

            public void OpenLocationSettings()
            {
            }
        }
    }
}
