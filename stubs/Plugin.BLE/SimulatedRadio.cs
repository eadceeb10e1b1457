// Stand-in for the Plugin.BLE package: CrossBluetoothLE and a simulated radio whose devices come from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.Extensions;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        /// <summary>
        /// Always the simulated radio rather than a platform implementation; the same object also
        /// answers as the IAdapter through its Adapter property.
        /// </summary>
        public static IBluetoothLE Current => SimulatedRadio.Instance;
    }

    /// <summary>
    /// The phone's radio and adapter. Devices are read from the JSON file named by the
    /// QUAVEFEN_BLE_DEVICES setting (none when unset); Bluetooth starts On.
    /// </summary>
    public sealed class SimulatedRadio : IBluetoothLE, IAdapter
    {
        internal static readonly SimulatedRadio Instance = new SimulatedRadio();

        private List<SimulatedDevice> _devices = Read(Environment.GetEnvironmentVariable("QUAVEFEN_BLE_DEVICES"));

        #region Test hooks
        public static IReadOnlyList<SimulatedDevice> Devices => Instance._devices;

        /// <summary>Replaces the devices with those of a JSON file (null: none) and turns Bluetooth On, without events.</summary>
        public static void Load(string path)
        {
            Instance._devices = Read(path);
            Instance.State = BluetoothState.On;
        }

        /// <summary>Back to the start: the QUAVEFEN_BLE_DEVICES file and Bluetooth On.</summary>
        public static void Reset() => Load(Environment.GetEnvironmentVariable("QUAVEFEN_BLE_DEVICES"));

        public static SimulatedDevice Find(Guid id) => Instance._devices.FirstOrDefault(d => d.Id == id);

        /// <summary>Ends the link of a connected device as if it went away or restarted (DeviceConnectionLost).</summary>
        public static void LoseConnection(string serialNumber)
        {
            SimulatedDevice device = Instance._devices.FirstOrDefault(d => d.SerialNumber == serialNumber);
            if (device != null && device.Drop())
                Instance.DeviceConnectionLost?.Invoke(Instance, new DeviceErrorEventArgs { Device = device });
        }

        /// <summary>Switches Bluetooth; any state but On loses every link first.</summary>
        public static void SetState(BluetoothState state)
        {
            Instance.State = state;
            if (state != BluetoothState.On)
                foreach (SimulatedDevice device in Instance._devices.ToList())
                    LoseConnection(device.SerialNumber);
            Instance.StateChanged?.Invoke(Instance, new BluetoothStateChangedArgs(state));
        }

        private static List<SimulatedDevice> Read(string path)
        {
            return string.IsNullOrEmpty(path) ? new List<SimulatedDevice>()
                : JsonConvert.DeserializeObject<List<SimulatedDevice>>(File.ReadAllText(path));
        }
        #endregion

        #region IBluetoothLE
        public BluetoothState State { get; private set; } = BluetoothState.On;
        public bool IsOn => State == BluetoothState.On;
        public IAdapter Adapter => this;
        public event EventHandler<BluetoothStateChangedArgs> StateChanged;
        #endregion

        #region IAdapter
        public bool IsScanning { get; private set; }
        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; }
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler ScanTimeoutElapsed;

        /// <summary>
        /// Reports each device in range and not connected once, then waits ScanTimeout and raises
        /// ScanTimeoutElapsed. Cancelling ends the scan at once and quietly.
        /// </summary>
        public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken)
        {
            if (!IsOn || IsScanning)
                return;

            IsScanning = true;
            try
            {
                cancellationToken.Register(() => IsScanning = false);
                foreach (SimulatedDevice device in _devices.Where(d => d.InRange && d.State == DeviceState.Disconnected).ToList())
                {
                    await Task.Delay(50, cancellationToken);
                    DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = device });
                }

                await Task.Delay(ScanTimeout, cancellationToken);
                IsScanning = false;
                ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                IsScanning = false;
            }
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken)
        {
            // A null device fails with a NullReferenceException inside Connect, unlike Plugin.BLE,
            // which throws ArgumentNullException; any IDevice not created by this radio fails the
            // cast.
            return Connect((SimulatedDevice)device, cancellationToken);
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken)
        {
            SimulatedDevice device = Find(deviceGuid) ?? throw new DeviceConnectionException("Unknown device " + deviceGuid);
            await Connect(device, cancellationToken);
            return device;
        }

        /// <summary>A device out of range never answers: the attempt lasts until it is cancelled.</summary>
        private async Task Connect(SimulatedDevice device, CancellationToken cancellationToken)
        {
            if (!IsOn)
                throw new DeviceConnectionException("Bluetooth is off");
            if (device.State == DeviceState.Connected)
                return;

            device.State = DeviceState.Connecting;
            try
            {
                await Task.Delay(device.InRange ? 50 : Timeout.Infinite, cancellationToken);
            }
            catch
            {
                device.State = DeviceState.Disconnected;
                throw;
            }
            device.State = DeviceState.Connected;
            device.Paired = true;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (((SimulatedDevice)device).Drop())
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services)
        {
            return _devices.Where(d => (d.Paired || d.State == DeviceState.Connected)
                && (services == null || services.Intersect(SimulatedDevice.ServiceIds).Any())).ToList();
        }
        #endregion
    }

    /// <summary>
    /// One simulated device, as read from the JSON file, answering the GATT layout written at the
    /// top of the app's BLEDeviceModel.cs. Its name is its serial number.
    /// </summary>
    public class SimulatedDevice : IDevice
    {
        internal static readonly Guid[] ServiceIds = { 0x180A.UuidFromPartial(), 0x180F.UuidFromPartial(), DataUuid(1) };

        private List<Service> _services;
        private Characteristic _puffEvent;

        public string SerialNumber { get; set; }
        /// <summary>Colour code (BR, BL): not on the radio, only in the code printed on the device.</summary>
        public string Sku { get; set; }
        public string Manufacturer { get; set; }
        public string HardwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        /// <summary>Percent.</summary>
        public int Battery { get; set; }
        public bool Charging { get; set; }
        public bool Charged { get; set; }
        public bool Puffing { get; set; }
        /// <summary>Bonded with the phone; connecting bonds it.</summary>
        public bool Paired { get; set; }
        public bool InRange { get; set; } = true;
        /// <summary>The inserted sonic, or null.</summary>
        public SimulatedSonic Sonic { get; set; }

        /// <summary>The code printed on the device, which the app scans: serial, '-', SKU.</summary>
        public string LabelCode => SerialNumber + "-" + Sku;

        public Guid Id
        {
            get
            {
                // The Id is an MD5 hash of the serial number, so the same serial always gives the
                // same Id, unlike Plugin.BLE on Android, which builds a device's Id from its
                // Bluetooth MAC address.
                using (var md5 = MD5.Create())
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(SerialNumber)));
            }
        }
        public string Name => SerialNumber;
        public DeviceState State { get; internal set; }

        public Task<IReadOnlyList<IService>> GetServicesAsync()
        {
            return Task.FromResult<IReadOnlyList<IService>>(Services());
        }

        public Task<IService> GetServiceAsync(Guid id)
        {
            return Task.FromResult<IService>(Services().FirstOrDefault(s => s.Id == id));
        }

        /// <summary>Ends the link; services are discovered again on the next one. False when not connected.</summary>
        internal bool Drop()
        {
            if (State != DeviceState.Connected)
                return false;
            State = DeviceState.Disconnected;
            _services = null;
            return true;
        }

        internal void EnsureConnected()
        {
            if (State != DeviceState.Connected)
                throw new DeviceConnectionException(SerialNumber + " is not connected");
        }

        private static Guid DataUuid(int number) => Guid.Parse("6e40000" + number + "-b5a3-f393-e0a9-e50e24dcca9e");

        private List<Service> Services()
        {
            EnsureConnected();
            if (_services != null)
                return _services;

            _puffEvent = new Characteristic(this, DataUuid(3), null, null);
            return _services = new List<Service>
            {
                new Service(ServiceIds[0],
                    Text(0x2A29, () => Manufacturer), Text(0x2A26, () => FirmwareVersion),
                    Text(0x2A27, () => HardwareVersion), Text(0x2A25, () => SerialNumber)),
                new Service(ServiceIds[1], new Characteristic(this, 0x2A19.UuidFromPartial(), () => new[] { (byte)Battery }, null)),
                new Service(ServiceIds[2],
                    new Characteristic(this, DataUuid(4), () => new[] { (byte)((Charging ? 1 : 0) | (Charged ? 2 : 0) | (Puffing ? 4 : 0)) }, null),
                    new Characteristic(this, DataUuid(5), SonicValue, null),
                    new Characteristic(this, DataUuid(2), null, RequestPuffs),
                    _puffEvent)
            };
        }

        private Characteristic Text(int uuid, Func<string> value)
        {
            return new Characteristic(this, uuid.UuidFromPartial(), () => Encoding.UTF8.GetBytes(value() ?? ""), null);
        }

        private byte[] SonicValue()
        {
            if (Sonic == null)
                return new byte[] { 0 };

            byte[] head = { 1, (byte)Sonic.Manufacturer, (byte)Sonic.Flavor, (byte)Sonic.Strength, (byte)Sonic.Usage,
                (byte)Sonic.Year, (byte)Sonic.MaxDuration, (byte)(Sonic.MaxDuration >> 8) };
            return head.Concat(Encoding.ASCII.GetBytes(Sonic.Id)).ToArray();
        }

        /// <summary>0x01 asks for every puff recorded with the inserted sonic, one notification each.</summary>
        private bool RequestPuffs(byte[] request)
        {
            if (request.Length != 1 || request[0] != 1)
                return false;

            foreach (SimulatedPuff puff in Sonic?.Puffs ?? new List<SimulatedPuff>())
                _puffEvent.Notify(BitConverter.GetBytes((uint)puff.Time.ToUnixTimeSeconds()).Concat(BitConverter.GetBytes((ushort)puff.Duration)).ToArray());
            return true;
        }
    }

    public class SimulatedSonic
    {
        /// <summary>ASCII text.</summary>
        public string Id { get; set; }
        public int Manufacturer { get; set; }
        public int Flavor { get; set; }
        public int Strength { get; set; }
        public int Usage { get; set; }
        /// <summary>Two digits, e.g. 26.</summary>
        public int Year { get; set; }
        /// <summary>Seconds of puffing the sonic holds.</summary>
        public int MaxDuration { get; set; }
        public List<SimulatedPuff> Puffs { get; set; } = new List<SimulatedPuff>();
    }

    public class SimulatedPuff
    {
        public DateTimeOffset Time { get; set; }
        /// <summary>Milliseconds.</summary>
        public int Duration { get; set; }
    }

    internal class Service : IService
    {
        private readonly Characteristic[] _characteristics;

        public Service(Guid id, params Characteristic[] characteristics)
        {
            Id = id;
            _characteristics = characteristics;
        }

        public Guid Id { get; }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(_characteristics);
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(_characteristics.FirstOrDefault(c => c.Id == id));
        }
    }

    /// <summary>Readable when it has a read function, writable when it has a write function; any can notify.</summary>
    internal class Characteristic : ICharacteristic
    {
        private readonly SimulatedDevice _device;
        private readonly Func<byte[]> _read;
        private readonly Func<byte[], bool> _write;
        private bool _notifying;

        public Characteristic(SimulatedDevice device, Guid id, Func<byte[]> read, Func<byte[], bool> write)
        {
            _device = device;
            Id = id;
            _read = read;
            _write = write;
        }

        public Guid Id { get; }
        public byte[] Value { get; private set; }
        public CharacteristicWriteType WriteType { get; set; }
        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task<byte[]> ReadAsync()
        {
            _device.EnsureConnected();
            Value = (_read ?? throw new InvalidOperationException(Id + " is not readable"))();
            return Task.FromResult(Value);
        }

        public Task<bool> WriteAsync(byte[] data)
        {
            _device.EnsureConnected();
            return Task.FromResult((_write ?? throw new InvalidOperationException(Id + " is not writable"))(data));
        }

        public Task StartUpdatesAsync()
        {
            // Any characteristic can start updates here, while Plugin.BLE throws
            // InvalidOperationException for a characteristic that cannot notify.
            _device.EnsureConnected();
            _notifying = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            _notifying = false;
            return Task.CompletedTask;
        }

        public void Notify(byte[] value)
        {
            Value = value;
            if (_notifying)
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
        }
    }
}
