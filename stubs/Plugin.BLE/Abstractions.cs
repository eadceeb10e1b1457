// Stand-in for the Plugin.BLE package: the contracts, arguments, exceptions and extension the app uses.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState { Unknown, Unauthorized, On, Off }

    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        bool IsOn { get; }
        IAdapter Adapter { get; }
        event EventHandler<EventArgs.BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        bool IsScanning { get; }
        /// <summary>Milliseconds.</summary>
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        event EventHandler<EventArgs.DeviceEventArgs> DeviceDiscovered;
        /// <summary>Raised when the app ends a link.</summary>
        event EventHandler<EventArgs.DeviceEventArgs> DeviceDisconnected;
        /// <summary>Raised when a link ends without the app asking.</summary>
        event EventHandler<EventArgs.DeviceErrorEventArgs> DeviceConnectionLost;
        event EventHandler ScanTimeoutElapsed;
        Task StartScanningForDevicesAsync(CancellationToken cancellationToken);
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters, CancellationToken cancellationToken);
        Task DisconnectDeviceAsync(IDevice device);
        /// <summary>Devices bonded with the phone or connected, offering one of the services (null: any).</summary>
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        Task<IReadOnlyList<IService>> GetServicesAsync();
        /// <summary>Null when the device has no such service.</summary>
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
        /// <summary>Null when the service has no such characteristic.</summary>
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        /// <summary>The last value read or notified.</summary>
        byte[] Value { get; }
        CharacteristicWriteType WriteType { get; set; }
        Task<byte[]> ReadAsync();
        Task<bool> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        event EventHandler<EventArgs.CharacteristicUpdatedEventArgs> ValueUpdated;
    }
}

namespace Plugin.BLE.Abstractions
{
    public struct ConnectParameters
    {
        /// <summary>The stand-in radio has one transport only, so the flag changes nothing.</summary>
        public ConnectParameters(bool forceBleTransport)
        {
        }
    }

    public enum ScanMode { LowLatency }

    public enum CharacteristicWriteType { Default, WithoutResponse }

    public enum DeviceState { Disconnected, Connecting, Connected }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState newState)
        {
            NewState = newState;
        }

        public BluetoothState NewState { get; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message) : base(message)
        {
        }
    }
}

namespace Plugin.BLE.Abstractions.Extensions
{
    public static class GuidExtension
    {
        /// <summary>The full UUID of a 16-bit Bluetooth SIG number, e.g. 0x180F.</summary>
        public static Guid UuidFromPartial(this int partial)
        {
            return Guid.Parse(partial.ToString("x8") + "-0000-1000-8000-00805f9b34fb");
        }
    }
}
