// Stand-in for the Plugin.XamarinNordicDFU package: a firmware update that reports progress and writes the packet's version into the simulated device.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Plugin.BLE;
using Plugin.BluetoothLE;

namespace Plugin.XamarinNordicDFU
{
    /// <summary>Callbacks of the update that runs; OnResponseError and OnExtendedError carry a status code.</summary>
    public static class DFUEvents
    {
        /// <summary>Progress as a fraction from 0 to 1, and the time since the start.</summary>
        public static Action<float, TimeSpan> OnFimwareProgressChanged;
        public static Action<TimeSpan> OnSuccess;
        public static Action<string> OnError;
        public static Action<int> OnResponseError;
        public static Action<int> OnExtendedError;
    }

    public class DFU
    {
        private readonly bool _logging;

        public DFU(bool logging)
        {
            _logging = logging;
        }

        /// <summary>
        /// Sends both packets in ten steps. The firmware packet must hold "version=X.Y.Z": on
        /// success the device reports that firmware and restarts, which ends its link. The device
        /// keeps its own name, so the bootloader name is not looked for.
        /// </summary>
        public async Task Start(IDevice device, Stream firmwarePacket, Stream initPacket, string dfuTargetName)
        {
            Stopwatch elapsed = Stopwatch.StartNew();
            SimulatedDevice target = SimulatedRadio.Find(device.Uuid);
            if (target == null || !target.InRange || !CrossBluetoothLE.Current.IsOn)
            {
                DFUEvents.OnError?.Invoke("DFU target not found");
                return;
            }

            firmwarePacket.Position = 0;
            Match version = Regex.Match(new StreamReader(firmwarePacket).ReadToEnd(), @"version=([0-9A-Za-z.]+)");
            if (initPacket.Length == 0 || !version.Success)
            {
                DFUEvents.OnError?.Invoke("Invalid firmware packet");
                return;
            }

            for (int step = 1; step <= 10; step++)
            {
                await Task.Delay(30);
                DFUEvents.OnFimwareProgressChanged?.Invoke(step / 10f, elapsed.Elapsed);
            }

            if (_logging)
                Debug.WriteLine($"DFU: {target.SerialNumber} {target.FirmwareVersion} -> {version.Groups[1].Value}");
            target.FirmwareVersion = version.Groups[1].Value;
            SimulatedRadio.LoseConnection(target.SerialNumber);
            DFUEvents.OnSuccess?.Invoke(elapsed.Elapsed);
        }
    }
}
