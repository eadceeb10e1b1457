/*
 * Calls the app's REST-backed services directly, as resolved from DependencyService after a
 * launch, and checks them against the in-process ApiStore stub. Each test checks both the returned
 * models and the stub's state. Run waits for a task and unwraps its result, so every call here is
 * driven the same way. The tests cover login and password reset, device and sonic registration,
 * consumption events, token refresh and the sync of rows marked in the local database.
 * AppHarness.Reset in the constructor and in Dispose keeps each test from seeing another's data.
 */
using System.Net.Http;
using Quavefen.Helpers;
using Quavefen.Models;
using Quavefen.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.Tests
{
    public class ServiceTests : IDisposable
    {
        static ApiServer.ApiStore Store => AppHarness.Store;

        public ServiceTests() => AppHarness.Reset();

        public void Dispose() => AppHarness.Reset();

        /// <summary>
        /// Waits through AppHarness.Pump until the task ends. GetAwaiter().GetResult() then
        /// rethrows a failure as its own exception rather than as an AggregateException, which the
        /// HttpRequestException check below relies on.
        /// </summary>
        static T Run<T>(Task<T> task)
        {
            Assert.True(AppHarness.Pump(() => task.IsCompleted, 30), "the call did not end");
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Launches logged in, then resolves the service the app registered for T.
        /// </summary>
        static T Launch<T>() where T : class
        {
            AppHarness.Launch(loggedIn: true);
            return DependencyService.Get<T>();
        }

        [Fact]
        public void LogInAndResetPassword()
        {
            AppHarness.Launch();
            var rest = DependencyService.Get<IRESTService>();
            var form = new UserFormModel();
            form.Email.Value = "user@example.com";
            form.Password.Value = "wrong";
            // A wrong password comes back as a message on the result, not as an exception.
            Assert.Equal("Incorrect email or password.", Run(rest.LoginWithCredentialsAsync(form)).Message);

            var reset = new ResetPasswordFormModel { RequestID = Run(rest.InitiatePasswordResetAsync(form.Email.Value)).RequestID, Token = "bad" };
            // The chained assignment gives the form the new password too, so the login below uses
            // it.
            reset.Password.Value = form.Password.Value = "pass\"word1"; // sent escaped
            // A bad token gives error code 3; the valid one is read from the stub's latest reset
            // code for that email.
            Assert.Equal(3, Run(rest.ResetPasswordAsync(reset)).ErrorResponseModel.Code);
            reset.Token = Store.LatestResetCode(form.Email.Value);
            Assert.NotNull(Run(rest.ResetPasswordAsync(reset)).Token);
            var user = Run(rest.LoginWithCredentialsAsync(form));
            // A login stores the user ID and the token in Preferences and sets the service's
            // BearerToken to the same token.
            Assert.Equal(("1", user.Token, user.Token), (Preferences.Get("userID", ""), Preferences.Get("bearerToken", ""), rest.BearerToken));
        }

        [Fact]
        public void DevicesAreActivatedListedPatchedAndDeleted()
        {
            var devices = Launch<ICustomerDeviceService>();
            // The quote in Uuid checks escaping; the first SKU model reaches the stub as SKU "BR",
            // as the listing check asserts.
            var ble = new BLEDeviceModel { SerialNumber = "QF2611701-BR", FirmwareVersion = "1.1.0", Uuid = "uuid-\"701", SkuModel = App.Skus[0] };
            var db = new DBDeviceModel { SerialNumber = ble.SerialNumber };
            Assert.Null(Run(devices.ActivateCustomerDeviceAsync(ble)).ErrorResponseModel);
            Assert.Contains(Run(devices.GetCustomerDevicesAsync()).CustomerDeviceModels, d => d.SerialNumber == ble.SerialNumber && d.Uuid == "uuid-\"701" && d.SKU == "BR");
            Assert.Equal("1.2.0", Run(devices.PatchCustomerDeviceAsync(db, "1.2.0")).CustomerDeviceModel.FirmwareVersion);
            Assert.Null(Run(devices.DeleteCustomerDeviceAsync(db)).ErrorResponseModel);
            Assert.DoesNotContain(Store.Devices, d => d.SerialNumber == ble.SerialNumber);
            // Once the device is deleted, the same patch fails with code 4.
            Assert.Equal(4, Run(devices.PatchCustomerDeviceAsync(db, "1.2.0")).ErrorResponseModel.Code);

            ble.SerialNumber = "QF000000099"; // another user's
            // Activating a serial that another user owns gives code 5.
            Assert.Equal(5, Run(devices.ActivateCustomerDeviceAsync(ble)).ErrorResponseModel.Code);
            Assert.Equal(Store.FirmwareMD5, Run(devices.GetCurrentFirmwareVersionDeviceAsync()).MD5);
        }

        [Fact]
        public void SonicsAreActivatedListedAndDeleted()
        {
            var sonics = Launch<ICustomerSonicService>();
            var sonic = new DBSonicModel { SonicID = "S-701", DeviceSerialNumber = "QF2611001-BR", FlavorCode = "5", StrengthCode = "11", MaxDuration = 600 };
            Assert.Null(Run(sonics.ActivateCustomerSonicAsync(sonic)).ErrorResponseModel);
            var listed = Run(sonics.GetCustomerSonicsAsync()).CustomerSonicModels.Single(s => s.SonicID == "S-701");
            // The listing returns DeviceSerialNumber as DeviceSerialNumberActivation, along with
            // the strength and the maximum duration.
            Assert.Equal(("QF2611001-BR", "11", 600), (listed.DeviceSerialNumberActivation, listed.StrengthCode, listed.MaxDuration));
            Assert.Null(Run(sonics.DeleteCustomerSonicAsync(sonic)).ErrorResponseModel);
            Assert.DoesNotContain(Store.Pods, p => p.PodId == "S-701");

            lock (Store.Sync)
                Store.Pods.Add(new ApiServer.CustomerPod { PodId = sonic.SonicID = "S-702", UserID = 2 });
            Assert.Equal(5, Run(sonics.ActivateCustomerSonicAsync(sonic)).ErrorResponseModel.Code);
        }

        [Fact]
        public void ConsumptionEventsArePostedAndQueriedByDeviceAndWindow()
        {
            var consumption = Launch<IConsumptionService>();
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var events = new[] { now - 100, now - 50 }.Select(t => new DBConsumptionEventModel { UserID = 1, SonicID = "S-711", DeviceSerialNumber = "QF2611711-BR", Timestamp = t.ToString(), Duration = 900 }).ToList();
            Assert.Null(Run(consumption.PostConsumptionEventsAsync(events)).ErrorResponseMessage);
            // The events sit at now-100 and now-50, and the window runs from now-75 to now. Only
            // the later event falls inside, so Single finds it.
            var found = Run(consumption.GetConsumptionEventsByDeviceAsync("QF2611711-BR", (now - 75).ToString(), now.ToString())).ConsumptionEventModels.Single();
            Assert.Equal(((now - 50).ToString(), "S-711", 900, 1), (found.Timestamp, found.SonicID, found.Duration, found.UserID));

            // With the key changed, both the batch post and the single post on the concrete
            // ConsumptionService report an error message instead of throwing. The key is restored
            // before asserting, so a failed assert cannot leave it changed.
            Store.ApiKey = "other"; // the app's x-api-key is refused: the caller is told
            var refused = (Run(consumption.PostConsumptionEventsAsync(events)).ErrorResponseMessage, Run(((ConsumptionService)consumption).PostConsumptionEventAsync(events[0])).ErrorResponseMessage);
            Store.ApiKey = Constants.keyAuth;
            Assert.True(refused.Item1 != null && refused.Item2 != null);
        }

        [Fact]
        public void ExpiredOrUnknownTokenIsRefreshedAndTheCallRetried()
        {
            var devices = Launch<ICustomerDeviceService>();
            var rest = DependencyService.Get<IRESTService>();
            var first = rest.BearerToken;
            // Once the tokens expire, the call refreshes, retries and stores a new token, which
            // must differ from the first.
            Store.ExpireTokens();
            Assert.NotNull(Run(devices.GetCustomerDevicesAsync()).CustomerDeviceModels);
            Assert.NotEqual(first, rest.BearerToken);
            Assert.Equal(rest.BearerToken, Preferences.Get("bearerToken", ""));
            // An unknown in-memory token is refreshed in the same way.
            rest.BearerToken = "unknown";
            Assert.NotNull(Run(devices.GetCustomerDevicesAsync()).CustomerDeviceModels);

            Preferences.Set("bearerToken", rest.BearerToken = "unknown"); // the refresh fails too
            // When the refresh fails as well, the error reaches the caller as the
            // HttpRequestException that Run rethrows.
            Assert.Throws<HttpRequestException>(() => Run(devices.GetCustomerDevicesAsync()));
        }

        [Fact]
        public void SyncSendsPendingDatabaseChanges()
        {
            AppHarness.Launch(loggedIn: true);
            const string gone = "QF2611721-BR", kept = "QF2611722-BR";
            // Back-end rows exist for the device to delete, the device to patch and the sonic to
            // delete, so each pending change has a target.
            lock (Store.Sync)
            {
                Store.Devices.Add(new ApiServer.CustomerDevice { SerialNumber = gone, CustomerID = "1" });
                Store.Devices.Add(new ApiServer.CustomerDevice { SerialNumber = kept, CustomerID = "1" });
                Store.Pods.Add(new ApiServer.CustomerPod { PodId = "S-722", UserID = 1 });
            }
            // One local row for each kind of pending change: delete gone, patch kept to 1.2.0,
            // activate S-721 on kept, delete S-722 and post one unsent event.
            App.Database.SaveDBDeviceModel(new DBDeviceModel { UserID = 1, SerialNumber = gone, ToBeDeletedFromBackend = true });
            App.Database.SaveDBDeviceModel(new DBDeviceModel { UserID = 1, SerialNumber = kept, FirmwareVersion = "1.2.0", ToBePatchedFromBackend = true });
            App.Database.SaveDBSonicModel(new DBSonicModel { UserID = 1, SonicID = "S-721", DeviceSerialNumber = kept });
            App.Database.SaveDBSonicModel(new DBSonicModel { UserID = 1, SonicID = "S-722", IsBackendActivated = true, ToBeDeletedFromBackend = true });
            App.Database.SaveDBConsumptionEventModel(new DBConsumptionEventModel { UserID = 1, SonicID = "S-721", Timestamp = "1700000000", Duration = 800 });

            var sync = SyncHelper.SynchronizeAsync();
            Assert.True(AppHarness.Pump(() => sync.IsCompleted, 30));
            // Completion alone is not enough; the sync must also end without a fault.
            Assert.Null(sync.Exception);

            // Afterwards the deleted rows are gone locally, the flags are cleared or set, and the
            // stub holds the matching state. That state includes the string timestamp, now stored
            // as the number 1700000000.
            Assert.Null(App.Database.GetDBDeviceModelBySerialNumber(gone));
            Assert.False(App.Database.GetDBDeviceModelBySerialNumber(kept).ToBePatchedFromBackend);
            Assert.True(App.Database.GetDBSonicModelBySonicID("S-721").IsBackendActivated);
            Assert.Null(App.Database.GetDBSonicModelBySonicID("S-722"));
            Assert.True(App.Database.GetDBConsumptionEventModelsBySonicID("S-721").Single().IsBackendSynchronized);
            Assert.Equal(("1.2.0", false), (Store.Devices.Single(d => d.SerialNumber == kept).FirmwareVersion, Store.Devices.Any(d => d.SerialNumber == gone)));
            Assert.Equal((kept, false), (Store.Pods.Single(p => p.PodId == "S-721").DeviceSnActivation, Store.Pods.Any(p => p.PodId == "S-722")));
            Assert.Contains(Store.ConsumptionEvents, e => e.PodId == "S-721" && e.Timestamp == 1700000000 && e.Duration == 800);
        }
    }
}
