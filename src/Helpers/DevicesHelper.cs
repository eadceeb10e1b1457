using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Quavefen.Services;
using Xamarin.Forms;

namespace Quavefen.Helpers
{
    /// <summary>
    /// Firmware checks for the devices BLEService holds.
    /// </summary>
    public static class DevicesHelper
    {
        /// <summary>
        /// Raised once the release zip of a newer firmware is saved.
        /// </summary>
        public static event EventHandler<DownloadEventArgs> FirmwareDownloaded;

        /// <summary>
        /// Asks the back end for the current firmware, marks each device with an older version and
        /// downloads the release zip to LocalApplicationData/{Version}/{Version}.zip.
        /// </summary>
        public static async Task CheckFirmwareVersionDevicesAsync()
        {
            var currentFirmware = await DependencyService.Get<ICustomerDeviceService>().GetCurrentFirmwareVersionDeviceAsync();
            if (currentFirmware?.Version == null)
                return;

            bool isUpdateAvailable = false;
            foreach (var bleDeviceModel in BLEService.GetInstance().BLEDeviceModels)
            {
                bleDeviceModel.FirmwareVersionDeviceResponse = currentFirmware;
                bleDeviceModel.IsFirmwareUpdateAvailable = bleDeviceModel.FirmwareVersion != null
                    && ParseVersion(bleDeviceModel.FirmwareVersion) < ParseVersion(currentFirmware.Version);
                isUpdateAvailable |= bleDeviceModel.IsFirmwareUpdateAvailable;
            }

            string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                currentFirmware.Version, currentFirmware.Version + ".zip");
            if (!isUpdateAvailable || File.Exists(fileName))
                return;

            using (var httpClient = new HttpClient { BaseAddress = new Uri(Constants.apiBaseUrl) })
            {
                var bytes = await httpClient.GetByteArrayAsync(Constants.firmwareDownloadEndpoint + currentFirmware.Version + ".zip");
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                File.WriteAllBytes(fileName, bytes);
            }
            FirmwareDownloaded?.Invoke(null, new DownloadEventArgs(true));
        }

        private static Version ParseVersion(string version)
        {
            return Version.TryParse(version.TrimStart('v', 'V'), out var parsed) ? parsed : new Version();
        }
    }
}
