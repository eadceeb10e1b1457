using System;
using System.IO;
using System.Linq;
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
        /// Asks the back end for the current firmware, downloads its release zip to
        /// LocalApplicationData/{Version}/{Version}.zip when a device has an older version, then marks
        /// those devices. Without the back end, nothing changes.
        /// </summary>
        public static async Task CheckFirmwareVersionDevicesAsync()
        {
            var bleDeviceModels = BLEService.GetInstance().BLEDeviceModels;
            try
            {
                var currentFirmware = await DependencyService.Get<ICustomerDeviceService>().GetCurrentFirmwareVersionDeviceAsync();
                if (currentFirmware?.Version == null)
                    return;

                var outdatedDevices = bleDeviceModels.Where(x => IsOlder(x.FirmwareVersion, currentFirmware.Version)).ToList();
                string fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    currentFirmware.Version, currentFirmware.Version + ".zip");
                if (outdatedDevices.Count > 0 && !File.Exists(fileName))
                {
                    using (var httpClient = new HttpClient { BaseAddress = new Uri(Constants.apiBaseUrl) })
                    {
                        var bytes = await httpClient.GetByteArrayAsync(Constants.firmwareDownloadEndpoint + currentFirmware.Version + ".zip");
                        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                        File.WriteAllBytes(fileName, bytes);
                    }
                    FirmwareDownloaded?.Invoke(null, new DownloadEventArgs(true));
                }

                foreach (var bleDeviceModel in bleDeviceModels)
                {
                    bleDeviceModel.FirmwareVersionDeviceResponse = currentFirmware;
                    bleDeviceModel.IsFirmwareUpdateAvailable = outdatedDevices.Contains(bleDeviceModel);
                }
            }
            catch (HttpRequestException)
            {
            }
        }

        /// <summary>
        /// Whether a device's version is older than the back end's; an unknown version is not.
        /// </summary>
        private static bool IsOlder(string version, string currentVersion)
        {
            return Version.TryParse(version?.TrimStart('v', 'V'), out var parsed)
                && Version.TryParse(currentVersion.TrimStart('v', 'V'), out var current)
                && parsed < current;
        }
    }
}
