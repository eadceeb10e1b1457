using System;
using Quavefen.Services;
using Plugin.BluetoothLE;

namespace Quavefen.Models
{
    public partial class BLEDeviceModel :BaseModel
    {
        public Guid GuidId { get; set; }
        public string SerialNumber { get; set; }
        public string DeviceName { get; set; }
        public bool EnableSmartPhoneOutOfRrangeAlarm { get; set; }
        public bool EnableLostMemoryAlarm { get; set; }
        public string UserReadableFirmwareVersionString { get; set; }
        public bool IsFirmwareUpdateAvailable { get; set; }
        public GetCurrentFirmwareVersionDeviceResponse FirmwareVersionDeviceResponse { get; set; }
    }
}
