/*
 * Drives the app against a simulated BLE radio and an in-process back-end stub to check the
 * firmware update path end to end. Start seeds one bonded device on 1.1.0 and a matching back-end
 * registration, then launches logged in. The start-up check is then expected to flag the device
 * and download the 1.2.0 package to Zip. OpenUpdate builds on Start and walks the pages to the
 * update screen, whose view model the install tests drive. All state lives in AppHarness and the
 * data folder, so the constructor and Dispose both call Reset to keep tests apart.
 */
using System.Reflection;
using ApiServer;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Quavefen.Helpers;
using Quavefen.Models;
using Quavefen.Pages;
using Quavefen.Pages.DevicesPages;
using Quavefen.Services;
using Quavefen.ViewModels.DevicesModels;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.Tests
{
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// Serial of the one simulated device, used in the radio JSON, in the back-end row and in
        /// the database lookup in Stored.
        /// </summary>
        const string Blue = "QF2611002";
        /// <summary>
        /// Where the app is expected to leave the downloaded package; the tests check that it
        /// exists, check its MD5 and corrupt it.
        /// </summary>
        static readonly string Zip = Path.Combine(AppHarness.DataFolder, "1.2.0", "1.2.0.zip");

        public FirmwareTests() => Reset();

        public void Dispose() => Reset();

        [Fact]
        public void StartUpCheckMarksOldFirmwareAndDownloadsZip()
        {
            var blue = Start();
            var settings = new SettingsDevicePage(blue);
            // The page is built before the start-up check ends, so it must not offer Update yet;
            // the same page object picks the flag up later.
            Assert.DoesNotContain("Update", AppHarness.Texts(settings));
            Assert.True(Pump(() => blue.IsFirmwareUpdateAvailable && File.Exists(Zip)));
            // The download must match the back end's published MD5 exactly.
            Assert.Equal(AppHarness.Store.FirmwareMD5, UtilHelper.CalculateMD5(Zip));
            Assert.Equal(new[] { "Firmware version", "1", "1.1.0" }, AppHarness.Texts(settings).SkipWhile(t => t != "Firmware version").Take(3));
            Assert.Contains("Update", AppHarness.Texts(settings));
        }

        [Fact]
        public void UpdatePageShowsVersionsSizeAndChangelog()
        {
            // Skip(1) drops the page's first text; Size is the package length in bytes as the stub
            // serves it.
            Assert.Equal(new[] { "Firmware version", "1.1.0", "New firmware version", "1.2.0", "Size",
                AppHarness.Store.FirmwareZip.Length.ToString(), "Changes", "Steadier puff detection.\nLonger battery life." },
                AppHarness.Texts(OpenUpdate()).Skip(1).Take(8));
        }

        [Fact]
        public void InstallUpdatesDeviceAndBackEnd()
        {
            var vm = (UpdateDeviceViewModel)OpenUpdate().BindingContext;
            var blue = vm.BLEDeviceModel;
            vm.InstallUpdateCommand.Execute(null);
            AppHarness.Answer("Your device has been updated.", "Ok");
            // Progress stands at 1 once the success dialog has been answered.
            Assert.Equal(1f, vm.UpdateProgress);
            Assert.True(Pump(() => blue.IsConnected && blue.FirmwareVersion == "1.2.0" && !blue.IsFirmwareUpdateAvailable));
            // At first the new version is only recorded locally; the flag asks the next sync to
            // patch the back-end row.
            Assert.True(Stored().ToBePatchedFromBackend);

            // Running the sync by hand sends that patch, and it clears the flag.
            var sync = SyncHelper.SynchronizeAsync();
            Assert.True(Pump(() => sync.IsCompleted));
            Assert.Equal("1.2.0", AppHarness.Store.Devices.Single(d => d.SerialNumber == Blue).FirmwareVersion);
            Assert.False(Stored().ToBePatchedFromBackend);
        }

        [Fact]
        public void InstallRefusesLowBatteryDisconnectedAndBadChecksum()
        {
            var vm = (UpdateDeviceViewModel)OpenUpdate().BindingContext;
            var blue = vm.BLEDeviceModel;
            // At a battery level of 49 the install is refused, while 50 passes below. Refresh must
            // finish first so that the model reads the new level from the radio.
            SimulatedRadio.Devices[0].Battery = 49;
            blue.RefreshCommand.Execute(null);
            Assert.True(Pump(() => blue.BatteryLevel == 49 && !blue.IsRefreshing));
            vm.InstallUpdateCommand.Execute(null);
            AppHarness.Answer("battery of your device is too low", "Ok");

            // Switching the radio off and on leaves the device disconnected, which the next
            // install reports.
            SimulatedRadio.SetState(BluetoothState.Off);
            SimulatedRadio.SetState(BluetoothState.On);
            vm.InstallUpdateCommand.Execute(null);
            AppHarness.Answer("not connected", "Ok");

            SimulatedRadio.Devices[0].Battery = 50;
            blue.RefreshCommand.Execute(null);
            Assert.True(Pump(() => blue.IsConnected && blue.BatteryLevel == 50 && !blue.IsRefreshing));
            // One extra byte breaks the MD5, so the install fails and the app deletes the package.
            // A second attempt without the package fails too, and the device stays on 1.1.0.
            File.AppendAllText(Zip, "x");
            vm.InstallUpdateCommand.Execute(null);
            AppHarness.Answer("The update failed.", "Ok");
            Assert.True(Pump(() => !File.Exists(Zip)));
            vm.InstallUpdateCommand.Execute(null);
            AppHarness.Answer("The update failed.", "Ok");
            Assert.Equal("1.1.0", SimulatedRadio.Devices[0].FirmwareVersion);
        }

        static bool Pump(Func<bool> condition) => AppHarness.Pump(condition);

        static DBDeviceModel Stored() => App.Database.GetDBDeviceModelBySerialNumberAndUser(1, Blue);

        /// <summary>Blue device bonded and registered with 1.1.0; launched logged in; its model once listed (before the start-up sync ends).</summary>
        static BLEDeviceModel Start()
        {
            var file = Path.Combine(AppHarness.DataFolder, "devices-firmware.json");
            // The radio reads its devices from this JSON; the serial and 1.1.0 match the back-end
            // row added below.
            File.WriteAllText(file, "[{serialNumber:'QF2611002',sku:'BL',manufacturer:'M',hardwareVersion:'2.0',firmwareVersion:'1.1.0',battery:85,paired:true}]");
            SimulatedRadio.Load(file);
            // The stub's lists are changed under Store.Sync, as everywhere in these tests.
            lock (AppHarness.Store.Sync)
                AppHarness.Store.Devices.Add(new CustomerDevice { SerialNumber = Blue, CustomerID = "1", Uuid = Blue, SKU = "BL", FirmwareVersion = "1.1.0" });
            AppHarness.Launch(loggedIn: true);
            BLEDeviceModel blue = null;
            // The lambda stores the first listed model in blue, so the wait ends as soon as the
            // BLE service lists it.
            Assert.True(Pump(() => (blue = BLEService.GetInstance().BLEDeviceModels.FirstOrDefault()) != null));
            return blue;
        }

        /// <summary>Once the device is marked: My devices, details, settings, Update.</summary>
        static UpdateDevicePage OpenUpdate()
        {
            var blue = Start();
            AppHarness.WaitFor<HomePage>();
            // Waits until the start-up check has connected, flagged and downloaded, so the update
            // page has a package to install.
            Assert.True(Pump(() => blue.IsConnected && blue.IsFirmwareUpdateAvailable && File.Exists(Zip)));
            var devices = new DevicesPage();
            // A fresh stack as the menu's detail lets each command push its page, so
            // navigation.CurrentPage holds the next view model each time.
            var navigation = new NavigationPage(devices);
            ((MenuPage)Application.Current.MainPage).Detail = navigation;
            ((DevicesViewModel)devices.BindingContext).DeviceSelectedCommand.Execute(blue);
            ((DetailsDeviceViewModel)navigation.CurrentPage.BindingContext).SettingsDeviceCommand.Execute(null);
            ((SettingsDeviceViewModel)navigation.CurrentPage.BindingContext).UpdateDeviceCommand.Execute(null);
            return AppHarness.WaitFor<UpdateDevicePage>();
        }

        /// <summary>No BLE service, download, stored or registered device; not a first launch.</summary>
        static void Reset()
        {
            AppHarness.Reset();
            // File.Delete throws when the directory is missing but not when only the file is, so
            // the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Zip));
            File.Delete(Zip);
        }
    }
}
