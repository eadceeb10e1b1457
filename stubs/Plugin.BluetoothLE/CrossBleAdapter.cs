// Stand-in for the Plugin.BluetoothLE package: the known-device lookup the firmware update uses, answered by the simulated radio of the Plugin.BLE stand-in.
using System;
using System.Reactive.Linq;
using Plugin.BLE;

namespace Plugin.BluetoothLE
{
    public interface IDevice
    {
        Guid Uuid { get; }
        string Name { get; }
    }

    public interface IAdapter
    {
        /// <summary>Gives the device with this id, or null when the radio knows none, then completes.</summary>
        IObservable<IDevice> GetKnownDevice(Guid deviceId);
    }

    public static class CrossBleAdapter
    {
        public static IAdapter Current { get; } = new Adapter();

        private class Adapter : IAdapter
        {
            public IObservable<IDevice> GetKnownDevice(Guid deviceId)
            {
                SimulatedDevice device = SimulatedRadio.Find(deviceId);
                return Observable.Return<IDevice>(device == null ? null : new KnownDevice(device.Id, device.Name));
            }
        }

        private class KnownDevice : IDevice
        {
            public KnownDevice(Guid uuid, string name)
            {
                Uuid = uuid;
                Name = name;
            }

            public Guid Uuid { get; }
            public string Name { get; }
        }
    }
}
