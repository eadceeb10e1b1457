// GATT layout the device speaks (numbers little-endian):
// - Device Information 0x180A, UTF-8 text: manufacturer 0x2A29, firmware 0x2A26 (e.g. "1.2.0", no "v"),
//   hardware 0x2A27, serial number 0x2A25.
// - Battery 0x180F: level 0x2A19, 1 byte, percent.
// - Data transfer, Constants.dataTransfertServiceUUID (6e400001-b5a3-f393-e0a9-e50e24dcca9e):
//   6e400004-… status, read, 1 byte: bit 0 charging, bit 1 charged, bit 2 puffing.
//   6e400005-… sonic, read: [0] 1 when a sonic is inserted (a lone 0 otherwise), [1] manufacturer id,
//              [2] flavour code, [3] strength code, [4] usage code, [5] year code, [6..7] max duration
//              (seconds), [8..] sonic id (ASCII).
//   6e400002-… puff request, write: 0x01 asks for every puff recorded with the inserted sonic.
//   6e400003-… puff event, notify, one per puff: [0..3] start (Unix seconds), [4..5] duration (ms).
using System;
using Quavefen.Helpers;
using Quavefen.Services;
using Plugin.BluetoothLE;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Extensions;
using Quavefen.Pages.ConnectDevicePages;
using Xamarin.Essentials;
using Xamarin.Forms;
using IDevice = Plugin.BLE.Abstractions.Contracts.IDevice;

namespace Quavefen.Models
{
    public partial class BLEDeviceModel :BaseModel
    {
        public Guid GuidId { get; set; }
        public string SerialNumber { get; set; }
        public string DeviceName { get; set; }
        public bool EnableSmartPhoneOutOfRangeAlarm { get; set; }
        public bool EnableLostMemoryAlarm { get; set; }
        public string UserReadableFirmwareVersionString { get; set; }
        private bool _isFirmwareUpdateAvailable;
        public bool IsFirmwareUpdateAvailable
        {
            get => _isFirmwareUpdateAvailable;
            set => SetProperty(ref _isFirmwareUpdateAvailable, value);
        }
        public GetCurrentFirmwareVersionDeviceResponse FirmwareVersionDeviceResponse { get; set; }

        #region Variables
        /// <summary>
        /// Characteristics of the data transfer service. They share its base and differ only in the
        /// first group (…02 to …05).
        /// </summary>
        private static readonly Guid statusCharacteristicUUID = Guid.Parse("6e400004-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid sonicCharacteristicUUID = Guid.Parse("6e400005-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid puffRequestCharacteristicUUID = Guid.Parse("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid puffEventCharacteristicUUID = Guid.Parse("6e400003-b5a3-f393-e0a9-e50e24dcca9e");

        private ICharacteristic _puffRequestCharacteristic;
        private ICharacteristic _puffEventCharacteristic;

        private BLEService _bleService => BLEService.GetInstance();
        /// <summary>
        /// Read on every access. int.Parse throws when no user id is stored, so storing a sonic or
        /// a puff needs a signed-in user.
        /// </summary>
        private int _userID => int.Parse(Preferences.Get("userID", string.Empty));
        #endregion

        #region Constructor
        public BLEDeviceModel()
        {
            InitRefreshCommand();
            InitPairDeviceCommand();
        }
        #endregion

        #region Properties
        public IDevice Device { get; set; }
        public DateTime LastUsed { get; set; }
        /// <summary>
        /// Set when a connection attempt fails; the disconnect handlers then stop reconnecting.
        /// A connection that succeeds clears it.
        /// </summary>
        public bool IsConnectingError { get; set; }

        private string _uuid;
        public string Uuid
        {
            get => _uuid;
            set => SetProperty(ref _uuid, value);
        }

        private string _manufacturerName;
        public string ManufacturerName
        {
            get => _manufacturerName;
            set => SetProperty(ref _manufacturerName, value);
        }

        private string _firmwareVersion;
        public string FirmwareVersion
        {
            get => _firmwareVersion;
            set => SetProperty(ref _firmwareVersion, value);
        }

        private string _hardwareVersion;
        public string HardwareVersion
        {
            get => _hardwareVersion;
            set => SetProperty(ref _hardwareVersion, value);
        }

        /// <summary>
        /// The version the back end offers, without its leading "v", as the device reports its own.
        /// </summary>
        public string FirmwareVersionAvailableWithoutV => FirmwareVersionDeviceResponse?.Version?.TrimStart('v');

        private DateTime _lastSynced;
        public DateTime LastSynced
        {
            get => _lastSynced;
            set => SetProperty(ref _lastSynced, value);
        }

        private bool _isPaired;
        public bool IsPaired
        {
            get => _isPaired;
            set => SetProperty(ref _isPaired, value);
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            set => SetProperty(ref _isConnected, value);
        }

        private bool _isConnecting;
        public bool IsConnecting
        {
            get => _isConnecting;
            set => SetProperty(ref _isConnecting, value);
        }

        private SkuModel _skuModel;
        public SkuModel SkuModel
        {
            get => _skuModel;
            set => SetProperty(ref _skuModel, value);
        }

        /// <summary>
        /// Percent.
        /// </summary>
        private int _batteryLevel;
        public int BatteryLevel
        {
            get => _batteryLevel;
            set => SetProperty(ref _batteryLevel, value);
        }

        /// <summary>
        /// Charged and charging colours apply only while the device is on its charger.
        /// </summary>
        public Color BatteryLabelColor => (Color)Application.Current.Resources[!IsCharging ? "BatteryLabelTextColor"
            : IsCharged ? "BatteryChargedLabelTextColor" : "BatteryChargingLabelTextColor"];

        private bool _isCharging;
        public bool IsCharging
        {
            get => _isCharging;
            set
            {
                if (SetProperty(ref _isCharging, value))
                    OnPropertyChanged(nameof(BatteryLabelColor));
            }
        }

        private bool _isCharged;
        public bool IsCharged
        {
            get => _isCharged;
            set
            {
                if (SetProperty(ref _isCharged, value))
                    OnPropertyChanged(nameof(BatteryLabelColor));
            }
        }

        private bool _isPuffing;
        public bool IsPuffing
        {
            get => _isPuffing;
            set => SetProperty(ref _isPuffing, value);
        }

        private bool _isSonicInserted;
        public bool IsSonicInserted
        {
            get => _isSonicInserted;
            set => SetProperty(ref _isSonicInserted, value);
        }

        /// <summary>
        /// The inserted sonic as stored for the current user, with its flavour, strength and
        /// consumption filled in; null when none is inserted.
        /// </summary>
        private DBSonicModel _dbSonicModel;
        public DBSonicModel DBSonicModel
        {
            get => _dbSonicModel;
            set => SetProperty(ref _dbSonicModel, value);
        }

        private bool _isRefreshing;
        public bool IsRefreshing
        {
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        public ICommand RefreshCommand { get; private set; }
        public ICommand PairDeviceCommand { get; private set; }
        #endregion

        #region Commands
        /// <summary>
        /// A paired device that is not connected is connected first; a connected one is read
        /// again and asked for its puffs.
        /// </summary>
        private void InitRefreshCommand()
        {
            RefreshCommand = new Command(async () =>
            {
                IsRefreshing = true;

                if (!IsConnected && IsPaired)
                {
                    IsConnecting = true;
                    // The check below reads IsConnected again instead of assuming this attempt
                    // succeeded.
                    await _bleService.ConnectToKnownDeviceAsync(GuidId, Constants.timeoutConnectingBLE);
                    IsConnecting = false;
                }

                // ReadData must come first: it loads the puff request characteristic, and
                // RequestPuffData writes only once that is loaded.
                if (IsConnected && await ReadData())
                {
                    await RequestPuffData();
                }

                IsRefreshing = false;
            });
        }

        /// <summary>
        /// A device known from the back end but not paired on this phone goes through the pairing
        /// screens without the barcode step. They expect the printed code: serial, one separator
        /// character, SKU.
        /// </summary>
        private void InitPairDeviceCommand()
        {
            PairDeviceCommand = new Command(async () =>
            {
                // With serial "AB12" and SKU "S01" the code is "AB12-S01". Without a SkuModel it
                // ends in a bare "-".
                await Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(new InstructionsPage(SerialNumber + "-" + SkuModel?.Code, true)));
            });
        }
        #endregion

        #region Methods
        /// <summary>
        /// Takes the link state and the identity (GuidId, Uuid, SerialNumber) from Device; does
        /// nothing without one.
        /// </summary>
        public void Update()
        {
            if (Device == null)
                return;

            // GuidId is the key the refresh command reconnects with.
            GuidId = Device.Id;
            Uuid = Device.Id.ToString();
            // The advertised name stands in for the serial until ReadData replaces it with the
            // value read from 0x2A25.
            SerialNumber = Device.Name;
            IsConnected = Device.State == DeviceState.Connected;
            IsConnecting = Device.State == DeviceState.Connecting;

            if (IsConnected)
                IsConnectingError = false;
        }

        public void Update(IDevice device)
        {
            Device = device;
            Update();
        }

        /// <summary>
        /// Reads the device information, battery, status and inserted sonic, stores the sonic and
        /// the device row, and listens for puff events. False when the device is not connected or
        /// a service or value is missing.
        /// </summary>
        public async Task<bool> ReadData()
        {
            if (Device == null || !IsConnected)
                return false;

            IService information = await _bleService.LoadService(Device, 0x180A.UuidFromPartial());
            IService battery = await _bleService.LoadService(Device, 0x180F.UuidFromPartial());
            IService dataTransfert = await _bleService.LoadService(Device, Guid.Parse(Constants.dataTransfertServiceUUID));
            if (information == null || battery == null || dataTransfert == null)
                return false;

            // All seven reads finish before anything is assigned, so a missing value leaves every
            // property as it was.
            byte[][] values =
            {
                await ReadValueAsync(information, 0x2A29.UuidFromPartial()),
                await ReadValueAsync(information, 0x2A26.UuidFromPartial()),
                await ReadValueAsync(information, 0x2A27.UuidFromPartial()),
                await ReadValueAsync(information, 0x2A25.UuidFromPartial()),
                await ReadValueAsync(battery, 0x2A19.UuidFromPartial()),
                await ReadValueAsync(dataTransfert, statusCharacteristicUUID),
                await ReadValueAsync(dataTransfert, sonicCharacteristicUUID)
            };
            if (values.Any(value => value == null))
                return false;

            ManufacturerName = Encoding.UTF8.GetString(values[0]);
            FirmwareVersion = Encoding.UTF8.GetString(values[1]);
            HardwareVersion = Encoding.UTF8.GetString(values[2]);
            // SerialNumber must be set before SaveSonicInDB and SaveInDB, which store it and look
            // the device row up by it.
            SerialNumber = Encoding.UTF8.GetString(values[3]);
            BatteryLevel = values[4][0];
            IsCharging = (values[5][0] & 1) != 0;
            IsCharged = (values[5][0] & 2) != 0;
            IsPuffing = (values[5][0] & 4) != 0;
            // Only 1 in the first byte counts as inserted. A lone 0 means none, and the rest of
            // the layout is never read.
            IsSonicInserted = values[6][0] == 1;
            DBSonicModel = IsSonicInserted ? SaveSonicInDB(values[6]) : null;
            // Set before SaveInDB, which copies it into the stored row.
            LastSynced = DateTime.UtcNow;
            SaveInDB();

            // Detached first so that calling ReadData again does not attach the handler twice and
            // store each event twice.
            UnsubscribeEvents();
            _puffRequestCharacteristic = await _bleService.LoadCharacteristic(dataTransfert, puffRequestCharacteristicUUID);
            _puffEventCharacteristic = await _bleService.LoadCharacteristic(dataTransfert, puffEventCharacteristicUUID);
            if (_puffRequestCharacteristic == null || _puffEventCharacteristic == null)
                return false;

            // The handler is attached before notifications start, so the first puff sent is not
            // missed.
            _puffEventCharacteristic.ValueUpdated += OnPuffEventReceived;
            return await _bleService.StartUpdates(_puffEventCharacteristic);
        }

        /// <summary>
        /// Asks the device for its recorded puffs; they arrive as puff events (see ReadData). Then
        /// hands on to the next device that the start-up sync left queued in DevicesToRequest.
        /// </summary>
        public async Task RequestPuffData()
        {
            // Without a connection, or before ReadData has loaded the characteristic, nothing is
            // written. The queue is still passed on.
            if (_puffRequestCharacteristic != null && IsConnected)
                await _bleService.WriteValue(_puffRequestCharacteristic, new byte[] { 0x01 });

            BLEDeviceModel next = _bleService.DevicesToRequest.FirstOrDefault();
            if (next != null)
            {
                // Removed before the call, so the next device cannot pick itself again. Each call
                // shortens the queue by one and the chain ends when it is empty.
                _bleService.DevicesToRequest.Remove(next);
                await next.RequestPuffData();
            }
        }

        /// <summary>
        /// Only detaches the handler. Notifications stay on until UnsubBLEEvents stops them.
        /// </summary>
        public void UnsubscribeEvents()
        {
            if (_puffEventCharacteristic != null)
                _puffEventCharacteristic.ValueUpdated -= OnPuffEventReceived;
        }

        public async Task UnsubBLEEvents()
        {
            // Stops the characteristic loaded by the last ReadData.
            await _bleService.StopUpdates(_puffEventCharacteristic);
        }

        private async Task<byte[]> ReadValueAsync(IService service, Guid characteristicUUID)
        {
            return await _bleService.ReadValueAsync(await _bleService.LoadCharacteristic(service, characteristicUUID));
        }

        /// <summary>
        /// A sonic seen for the first time is stored for the current user, waiting to be
        /// activated on the back end.
        /// </summary>
        private DBSonicModel SaveSonicInDB(byte[] value)
        {
            // Everything from byte 8 to the end is the id. A 14-byte value gives a 6-character id.
            string sonicID = Encoding.ASCII.GetString(value, 8, value.Length - 8);
            // Looked up per user, so the same sonic used by another user gets its own row.
            DBSonicModel dbSonicModel = App.Database.GetDBSonicModelBySonicIDAndUser(_userID, sonicID);

            // An existing row is kept as stored. The codes read now are not written back.
            if (dbSonicModel == null)
            {
                dbSonicModel = new DBSonicModel
                {
                    UserID = _userID,
                    SonicID = sonicID,
                    DeviceSerialNumber = SerialNumber,
                    ManufacturerID = value[1].ToString(),
                    FlavorCode = value[2].ToString(),
                    StrengthCode = value[3].ToString(),
                    UsageCode = value[4].ToString(),
                    YearCode = value[5].ToString("D2"),
                    MaxDuration = BitConverter.ToUInt16(value, 6),
                    StatusDate = DateTime.UtcNow.ToString("o"),
                    IsFromBackend = false,
                    IsBackendActivated = false,
                    IsBackendUpdated = false,
                    ToBeDeletedFromBackend = false
                };
                // Flavor, Strength and the consumption figures are set after this save, on the
                // returned object.
                App.Database.SaveDBSonicModel(dbSonicModel);
            }

            // Same fallback as the sonics pages: an unknown flavour code shows as flavour "0".
            dbSonicModel.Flavor = App.Flavors.Find(x => x.Code == dbSonicModel.FlavorCode) ?? App.Flavors.Find(x => x.Code == "0");
            // Strength stays null when the flavour has no entry for this code. int.Parse throws if
            // the stored code is not a number.
            dbSonicModel.Strength = dbSonicModel.Flavor.StrengthModels.Find(x => x.Code == int.Parse(dbSonicModel.StrengthCode));
            UpdateConsumption(dbSonicModel);

            return dbSonicModel;
        }

        /// <summary>
        /// Puffs and liquid used, from the stored events, as the sonics pages count them.
        /// </summary>
        private void UpdateConsumption(DBSonicModel dbSonicModel)
        {
            List<DBConsumptionEventModel> events = App.Database.GetDBConsumptionEventModelsBySonicID(dbSonicModel.SonicID);
            dbSonicModel.PuffConsumed = events.Count;
            // Multiplying before dividing keeps small sums from truncating to 0. A total of 1500
            // against a max of 3000 gives 50, and the result is clamped to 0..100.
            dbSonicModel.LiquidConsumed = UtilHelper.LimitToRange(events.Sum(item => item.Duration) * 100 / Constants.sonicDurationMax, 0, 100);
        }

        /// <summary>
        /// Copies what the device reported into its stored row, if any; a changed firmware version
        /// waits to be patched on the back end.
        /// </summary>
        private void SaveInDB()
        {
            // Looked up by the serial just read from the device. A device with no stored row for
            // this user is left alone.
            DBDeviceModel dbDeviceModel = App.Database.GetDBDeviceModelBySerialNumberAndUser(_userID, SerialNumber);
            if (dbDeviceModel == null)
                return;

            // Compared before the version is overwritten below, or the change would go unnoticed.
            if (dbDeviceModel.FirmwareVersion != FirmwareVersion)
                dbDeviceModel.ToBePatchedFromBackend = true;

            dbDeviceModel.ManufacturerName = ManufacturerName;
            dbDeviceModel.FirmwareVersion = FirmwareVersion;
            dbDeviceModel.HardwareVersion = HardwareVersion;
            dbDeviceModel.LastSynced = LastSynced;
            App.Database.SaveDBDeviceModel(dbDeviceModel);
        }

        /// <summary>
        /// Stores one puff of the inserted sonic, waiting to be sent to the back end. The device
        /// sends every recorded puff on each request, so puffs already stored are skipped.
        /// </summary>
        private void OnPuffEventReceived(object sender, CharacteristicUpdatedEventArgs args)
        {
            byte[] value = args.Characteristic.Value;
            // Puffs arriving while no sonic is known are dropped.
            if (DBSonicModel == null)
                return;

            // Stored as decimal text of the Unix seconds: bytes 0x10 0x27 0x00 0x00 give "10000".
            string timestamp = BitConverter.ToUInt32(value, 0).ToString();
            // Bytes 0xF4 0x01 give 500 ms.
            int duration = BitConverter.ToUInt16(value, 4);

            // The duplicate key is sonic, start, duration and user. Two puffs at the same second
            // with different durations are both stored.
            if (App.Database.GetDBConsumptionEventModelBySonicIDTimestampDurationUserID(DBSonicModel.SonicID, timestamp, duration, _userID) == null)
            {
                App.Database.SaveDBConsumptionEventModel(new DBConsumptionEventModel
                {
                    UserID = _userID,
                    SonicID = DBSonicModel.SonicID,
                    DeviceSerialNumber = SerialNumber,
                    Timestamp = timestamp,
                    Duration = duration,
                    IsBackendSynchronized = false
                });
                // Recomputed only when a new puff was stored.
                UpdateConsumption(DBSonicModel);
            }
        }
        #endregion
    }
}
