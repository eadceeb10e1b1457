/*
 * Exercises the device screens against SimulatedRadio, the app's SQLite database and the back-end
 * store: listing, details, delete and sync, adding by barcode and Bluetooth search, pairing, and
 * reconnection. Most tests start through StartWith, which seeds back-end devices, launches logged
 * in and opens My devices after the start-up sync. Model, Sim and Stored look up one serial in the
 * BLE service, the radio and the database. Scan and Finish drive the add and pair flow.
 */
using System.Reflection;
using ApiServer;
using PhonePlatform;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Quavefen.Helpers;
using Quavefen.Models;
using Quavefen.Pages;
using Quavefen.Pages.ConnectDevicePages;
using Quavefen.Pages.DevicesPages;
using Quavefen.Pages.LoginPages;
using Quavefen.Services;
using Quavefen.ViewModels.ConnectDeviceModels;
using Quavefen.ViewModels.DevicesModels;
using Quavefen.ViewModels.LoginModels;
using Quavefen.ViewModels.ScanDeviceModels;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZXing.Net.Mobile.Forms;

namespace Quavefen.Tests
{
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Brown and Blue are in the radio's default device file; Foreign appears only in the file
        /// the refusal test loads, and the back end has it under customer 2.
        /// </summary>
        const string Brown = "QF2611001", Blue = "QF2611002", Foreign = "QF000000099";

        /// <summary>
        /// xUnit makes a new instance per test, so AppHarness.Reset runs before and after each one.
        /// </summary>
        public DeviceTests() => AppHarness.Reset();

        public void Dispose() => AppHarness.Reset();

        [Fact]
        public void ListAfterLoginShowsBackEndAndStoredDevicesAndRefreshReconnects()
        {
            // Brown is on the back end only, and Blue is only a local unpaired row of user 1; both
            // must reach the list.
            BackEnd(Brown, "BR");
            new DatabaseService().SaveDBDeviceModel(new DBDeviceModel { UserID = 1, SerialNumber = Blue, Uuid = Blue, SkuCode = "BL" });
            AppHarness.Launch();
            var login = (LoginViewModel)AppHarness.WaitFor<LoginPage>().BindingContext;
            login.UserForm.Email.Value = "user@example.com";
            login.UserForm.Password.Value = "password1";
            login.LoginCommand.Execute(null);
            AppHarness.WaitFor<HomePage>();
            // Logging in alone must connect the back-end device.
            Assert.True(Pump(() => Sim(Brown).State == DeviceState.Connected), "the login starts the BLE service");

            var list = OpenDevices();
            Assert.True(Pump(() => list.BleDeviceCollectionViewModels.Count == 2));
            var brown = Model(Brown);
            Assert.True(brown.IsPaired && brown.IsConnected && brown.IsCharging && brown.BatteryLevel == 64);
            Assert.False(Model(Blue).IsPaired);

            // Turning the radio off and on drops the link at once; the refresh must connect again.
            SimulatedRadio.SetState(BluetoothState.Off);
            SimulatedRadio.SetState(BluetoothState.On);
            Assert.False(brown.IsConnected);
            list.RefreshCommand.Execute(null);
            Assert.True(Pump(() => brown.IsConnected && !brown.IsConnecting));
        }

        [Fact]
        public void DetailsAndSettingsShowTheDevice()
        {
            var details = Details(StartWith(Brown, "BR"), Brown);
            // Texts keeps tree order, so this pins the exact sequence of visible rows.
            Assert.Equal(new[] { Brown, "Connected", "64 %", "2 %", "Flavor", "Spearmint", "Strength", "11.0 mg", "Consumed", "8 inhalations" }, AppHarness.Texts(details));
            // The settings page shows more text, so only these values, the radio's device id among
            // them, must appear.
            Assert.Superset(new HashSet<string> { Brown, "1.2.0", "2.0", "Example Devices", Sim(Brown).Id.ToString() }, AppHarness.Texts(Settings(details)).ToHashSet());
        }

        [Fact]
        public void DeleteDropsAndDisconnectsAndTheSyncDeletesOnTheBackEnd()
        {
            var list = StartWith(Brown, "BR");
            ((SettingsDeviceViewModel)Settings(Details(list, Brown)).BindingContext).DeleteDeviceCommand.Execute(null);
            AppHarness.Answer("delete this device", "Delete");
            AppHarness.WaitFor<DevicesPage>();
            Assert.True(Pump(() => !list.IsOneDeviceInDB && Sim(Brown).State == DeviceState.Disconnected));

            // After an explicit sync, neither the local row nor the back-end record remains.
            var sync = SyncHelper.SynchronizeAsync();
            Assert.True(Pump(() => sync.IsCompleted));
            Assert.Null(Stored(Brown));
            Assert.DoesNotContain(AppHarness.Store.Devices, d => d.SerialNumber == Brown);
        }

        [Fact]
        public void AddDeviceByBarcodeAndBluetooth()
        {
            var list = StartWith();
            Assert.False(list.IsOneDeviceInDB);
            list.AddDeviceCommand.Execute(null);
            AppHarness.WaitFor<BarcodePage>();
            // Present returns how many live scanners saw the code, so 1 means the barcode page is
            // scanning. This code and the next one, with a SKU part other than Blue's and an
            // altered serial part, must leave that page on top.
            Assert.True(Pump(() => ZXingScannerView.Present(Blue + "-XX") == 1));
            ZXingScannerView.Present("XX2611002-BL");
            Pump(() => false, 1);
            AppHarness.WaitFor<BarcodePage>();
            // An accepted code leads through the instructions page to the device search, which
            // connects to Blue.
            var scan = Scan(Blue + "-BL");
            Assert.True(Pump(() => scan.IsDeviceConnected));
            SimulatedRadio.LoseConnection(Blue); // gone before Finish: a new search is offered
            scan.FinishCommand.Execute(null);
            // Finishing with the link gone shows an error with a retry button; retrying searches
            // again, and finishing then succeeds.
            Assert.True(Pump(() => scan.IsError && scan.IsRetryButtonVisible));
            scan.RetryCommand.Execute(null);
            Finish(scan);

            AppHarness.WaitFor<DevicesPage>();
            // Blue ends as the only listed device, stored as paired and on the back end for
            // customer 1 with SKU BL.
            Assert.True(Pump(() => list.IsOneDeviceInDB && list.BleDeviceCollectionViewModels.Single().BLEDeviceModel.SerialNumber == Blue));
            Assert.True(Stored(Blue).IsPaired);
            Assert.Contains(AppHarness.Store.Devices, d => d.SerialNumber == Blue && d.CustomerID == "1" && d.SKU == "BL");
        }

        [Fact]
        public void AddDeviceRefusesAKnownAnUnseenAndAForeignDevice()
        {
            var file = Path.Combine(AppHarness.DataFolder, "devices-add.json");
            File.WriteAllText(file, $"[{{serialNumber:'{Blue}',sku:'BL'}},{{serialNumber:'{Foreign}',sku:'BL'}}]");
            SimulatedRadio.Load(file);
            var list = StartWith(Blue, "BL");
            // A 300 ms scan lets a search for an unseen serial end quickly.
            BLEService.GetInstance().Adapter.ScanTimeout = 300;
            list.AddDeviceCommand.Execute(null);
            AppHarness.WaitFor<BarcodePage>();
            // Blue is already listed, so its code opens a dialog on the barcode page instead of
            // moving on.
            Assert.True(Pump(() => ZXingScannerView.Present(Blue + "-BL") == 1 && AppHarness.Dialogs.Open != null));
            AppHarness.Answer("already in your list", "OK");

            // The radio has no such serial, so the search times out into No device found; Retry
            // clears the error, and Back then Cancel return to the list.
            var scan = Scan("QF2619999-BL");
            Assert.True(Pump(() => scan.IsError && scan.IsRetryButtonVisible && scan.TitleErrorText == "No device found"));
            scan.RetryCommand.Execute(null);
            Assert.True(scan.IsScanning && !scan.IsError);
            scan.BackBtnCommand.Execute(null);
            ((InstructionsViewModel)AppHarness.WaitFor<InstructionsPage>().BindingContext).CancelCommand.Execute(null);
            AppHarness.WaitFor<DevicesPage>();

            list.AddDeviceCommand.Execute(null);
            AppHarness.WaitFor<BarcodePage>();
            // Foreign is found, but the back end holds it for customer 2: the app refuses it,
            // disconnects it and keeps no model or row.
            Finish(Scan(Foreign + "-BL"));
            AppHarness.Answer("registered to another user", "OK");
            AppHarness.WaitFor<DevicesPage>();
            Assert.True(Pump(() => Sim(Foreign).State == DeviceState.Disconnected));
            Assert.True(Model(Foreign) == null && Stored(Foreign) == null);
            Assert.Equal("2", AppHarness.Store.Devices.Single(d => d.SerialNumber == Foreign).CustomerID);
        }

        [Fact]
        public void PairAListedDevice()
        {
            StartWith(Blue, "BL");
            var blue = Model(Blue);
            Assert.False(blue.IsPaired);
            var row = Stored(Blue);
            row.IsPaired = true; // stored as paired: the search ends in the error state
            App.Database.SaveDBDeviceModel(row);
            blue.PairDeviceCommand.Execute(null);
            var scan = Scan();
            Assert.True(Pump(() => scan.IsError && scan.IsRetryButtonVisible));
            row.IsPaired = false;
            App.Database.SaveDBDeviceModel(row);
            // With the row unpaired again, the retried search can finish, after which Blue shows
            // as paired and connected with battery 85.
            scan.RetryCommand.Execute(null);
            Finish(scan);
            AppHarness.WaitFor<DevicesPage>();
            Assert.True(Pump(() => blue.IsPaired && blue.IsConnected && blue.BatteryLevel == 85));
            Assert.True(Stored(Blue).IsPaired);
        }

        [Fact]
        public void PairedDeviceReconnectsAfterLinkLossButNotWithBluetoothOff()
        {
            var list = StartWith(Brown, "BR");
            var brown = Model(Brown);
            SimulatedRadio.LoseConnection(Brown);
            Sim(Blue).InRange = false; // a connect meanwhile still times out when the reconnect ends first
            // This connect to the out-of-range Blue runs beside Brown's automatic reconnect; Brown
            // must come back and this call must end false.
            var other = BLEService.GetInstance().ConnectToKnownDeviceAsync(Sim(Blue).Id, 500);
            Assert.False(brown.IsConnected);
            Assert.True(Pump(() => brown.IsConnected && Sim(Brown).State == DeviceState.Connected && other.IsCompleted));
            Assert.False(other.Result);

            // With Bluetooth off, both the state change and a refresh show the toast, and after a
            // second Brown is neither connected nor connecting.
            SimulatedRadio.SetState(BluetoothState.Off);
            Assert.Contains(AppHarness.Dialogs.TakeToasts(), t => t.Message == "Bluetooth is off");
            list.RefreshCommand.Execute(null);
            Assert.Contains(AppHarness.Dialogs.TakeToasts(), t => t.Message == "Bluetooth is off");
            Pump(() => false, 1);
            Assert.False(brown.IsConnected || brown.IsConnecting);
        }

        static bool Pump(Func<bool> condition, int seconds = 10) => AppHarness.Pump(condition, seconds);

        /// <summary>
        /// Null when the BLE service has no model for the serial, as checked for Foreign.
        /// </summary>
        static BLEDeviceModel Model(string serial) => BLEService.GetInstance().BLEDeviceModels.FirstOrDefault(m => m.SerialNumber == serial);

        static SimulatedDevice Sim(string serial) => SimulatedRadio.Devices.First(d => d.SerialNumber == serial);

        static DBDeviceModel Stored(string serial) => App.Database.GetDBDeviceModelBySerialNumberAndUser(1, serial);

        static void BackEnd(string serial, string sku)
        {
            // Takes the store's Sync lock, as Reset does, around the change to the shared device
            // list.
            lock (AppHarness.Store.Sync)
                AppHarness.Store.Devices.Add(new CustomerDevice { SerialNumber = serial, CustomerID = "1", Uuid = serial, SKU = sku });
        }

        // Logged in with these back-end devices (serial, SKU, ...); My devices opened after the start-up sync.
        static DevicesViewModel StartWith(params string[] serialsAndSkus)
        {
            // Arguments come in serial-SKU pairs, e.g. (Brown, BR) adds one device; an odd count
            // throws at the last index.
            for (int i = 0; i < serialsAndSkus.Length; i += 2)
                BackEnd(serialsAndSkus[i], serialsAndSkus[i + 1]);
            var synced = false;
            // Subscribed before the launch so the sync message is not missed, and unsubscribed
            // after so later launches leave this flag alone.
            MessagingCenter.Subscribe<BLEService>(typeof(DeviceTests), "devicesListUpdated", _ => synced = true);
            AppHarness.Launch(loggedIn: true);
            Assert.True(Pump(() => synced && FormsPlatform.VisiblePages.LastOrDefault() is HomePage));
            MessagingCenter.Unsubscribe<BLEService>(typeof(DeviceTests), "devicesListUpdated");
            return OpenDevices();
        }

        static DevicesViewModel OpenDevices() // as the menu does
        {
            ((MenuPage)Application.Current.MainPage).Detail = new NavigationPage(new DevicesPage());
            return (DevicesViewModel)AppHarness.WaitFor<DevicesPage>().BindingContext;
        }

        static DetailsDevicePage Details(DevicesViewModel list, string serial)
        {
            list.DeviceSelectedCommand.Execute(Model(serial));
            return AppHarness.WaitFor<DetailsDevicePage>();
        }

        static SettingsDevicePage Settings(DetailsDevicePage details)
        {
            ((DetailsDeviceViewModel)details.BindingContext).SettingsDeviceCommand.Execute(null);
            return AppHarness.WaitFor<SettingsDevicePage>();
        }

        // Shows the code to the camera (none: the instructions are already up), goes on to the device search.
        static ScanDeviceViewModel Scan(string code = null)
        {
            // Present never returns a negative count, so the comparison only makes the code be
            // shown again on every check until the instructions page is on top.
            Assert.True(Pump(() => (code == null || ZXingScannerView.Present(code) >= 0) && FormsPlatform.VisiblePages.Last() is InstructionsPage));
            ((InstructionsViewModel)FormsPlatform.VisiblePages.Last().BindingContext).NextCommand.Execute(null);
            return (ScanDeviceViewModel)AppHarness.WaitFor<ScanDevicePage>().BindingContext;
        }

        static void Finish(ScanDeviceViewModel scan)
        {
            // Finish is pressed only once the search has connected.
            Assert.True(Pump(() => scan.IsDeviceConnected));
            scan.FinishCommand.Execute(null);
        }
    }
}
