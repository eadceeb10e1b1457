/*
 * Keeps one shared Bluetooth LE service for the app. It merges the customer's devices from the
 * back end into the local database, builds the device list from that database, and reconnects
 * paired devices to start their data reads. It also wraps scanning, connecting, and GATT reads,
 * writes and notifications. GetInstance creates the instance and starts the back-end sync, which
 * ends in InitBleDeviceModels; that method connects paired devices one after another, reads each
 * connected one, queues it in DevicesToRequest and starts the first puff-data request.
 * BLEDeviceModels is the shared state, looked up by GuidId, and the "devicesListUpdated" message
 * tells subscribers to re-read it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Essentials;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Extensions;

using Acr.UserDialogs;

using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.Helpers;
using Quavefen.Resources;


namespace Quavefen.Services
{
    /// <summary>
    /// A single instance comes from GetInstance, since the constructor is private; PropertyChanged
    /// is raised when one of the two collection properties is replaced.
    /// </summary>
    public sealed class BLEService : INotifyPropertyChanged
    {
        #region VARIABLES GLOBALES
        /// <summary>
        /// Set in the constructor from CrossBluetoothLE.Current, so a new instance made after
        /// DisposeCurrentInstance shares the adapter, and its events, with the old one.
        /// </summary>
        public IAdapter Adapter;
        public IBluetoothLE BluetoothLe;
        /// <summary>
        /// Device models the app shows; filled from the database by InitBleDeviceModels and
        /// extended by AddOrUpdateDevice and ConnectToKnownDeviceAsync when an unknown device
        /// appears.
        /// </summary>
        private ObservableCollection<BLEDeviceModel> _BLEDeviceModels = new ObservableCollection<BLEDeviceModel>();
        /// <summary>
        /// Connected devices waiting for RequestPuffData; InitBleDeviceModels fills it after
        /// ReadData and takes the first entry itself.
        /// </summary>
        private ObservableCollection<BLEDeviceModel> _DevicesToRequest = new ObservableCollection<BLEDeviceModel>();
        #endregion


        #region CONSTRUCTEUR
        /// <summary>
        /// Created on the first GetInstance call; DisposeCurrentInstance sets it back to null so
        /// the next call builds a new service and runs the back-end sync again.
        /// </summary>
        private static BLEService instance = null;
        /// <summary>
        /// Source for the running general scan: ScanForDevices sets it, and StopScanning or the
        /// adapter's scan timeout disposes and clears it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Source of the latest ConnectToKnownDeviceAsync call, kept so StopConnecting can cancel
        /// it; that call's finally clears it when the field still holds the same object.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSourceKnownDevice;

        /// <summary>
        /// Attaches the Bluetooth, adapter and own-event handlers, which stay attached for the
        /// object's lifetime unless UnsubscribeAllEvents detaches them.
        /// </summary>
        private BLEService()
        {
            Adapter = CrossBluetoothLE.Current.Adapter;
            BluetoothLe = CrossBluetoothLE.Current;
            // When this timeout passes the adapter raises ScanTimeoutElapsed, which the handler
            // below answers by releasing the scan token source.
            Adapter.ScanTimeout = Constants.timeoutScanningBLE;

            BluetoothLe.StateChanged += OnStateChanged;
            // The service listens to its own event so that a failed known-device connection marks
            // the matching model with IsConnectingError.
            this.ConnectingTimeoutElapsed += OnConnectingTimeoutElapsed;
            Adapter.ScanTimeoutElapsed += ScanTimeoutElapsed;
            Adapter.DeviceDisconnected += OnDeviceDisconnected;
            Adapter.DeviceConnectionLost += OnDeviceConnectionLost;
        }
        #endregion


        #region EVENEMENTS
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised by ConnectToKnownDeviceAsync with the target Guid when the connection is
        /// cancelled or throws, so it covers failures as well as timeouts.
        /// </summary>
        public event EventHandler<Guid> ConnectingTimeoutElapsed;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion


        #region GETSET
        /// <summary>
        /// Resolved from DependencyService on each access rather than stored, returning the
        /// registered global instance.
        /// </summary>
        public ICustomerDeviceService CustomerDeviceService
        {
            get
            {
                return DependencyService.Get<ICustomerDeviceService>(DependencyFetchTarget.GlobalInstance);
            }
        }
        public ObservableCollection<BLEDeviceModel> BLEDeviceModels
        {
            get { return _BLEDeviceModels; }
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check:
                // assigning the same instance does nothing, while Add, Remove and Clear notify
                // through the collection's own CollectionChanged instead.
                if (Object.Equals(BLEDeviceModels, value)) return;
                _BLEDeviceModels = value;
                this.OnPropertyChanged();
            }
        }

        public ObservableCollection<BLEDeviceModel> DevicesToRequest
        {
            get { return _DevicesToRequest; }
            set
            {
                if (Object.Equals(DevicesToRequest, value)) return;
                _DevicesToRequest = value;
                this.OnPropertyChanged();
            }
        }
        /// <summary>
        /// These three read the plugin live on every call, so their values can change between two
        /// reads in one method.
        /// </summary>
        public bool IsScanning
        {
            get { return Adapter.IsScanning; }
        }

        public bool IsStateOn
        {
            get { return BluetoothLe.IsOn; }
        }

        public BluetoothState State
        {
            get { return BluetoothLe.State; }
        }

        /// <summary>
        /// The user id is stored as text; Int32.Parse and Convert.ToInt32 both throw
        /// FormatException for the empty default, so a numeric id must be stored before the sync or
        /// InitBleDeviceModels runs.
        /// </summary>
        private string _userIDPreferences
        {
            get
            {
                return Preferences.Get("userID", string.Empty);
            }
        }
        #endregion


        #region INSTANCE
        /// <summary>
        /// No lock guards creation. The first call starts UpdateCustomerDevices without awaiting
        /// it, as that method is async void, so the instance returns before the device list is
        /// loaded; subscribers learn of the result through "devicesListUpdated".
        /// </summary>
        public static BLEService GetInstance()
        {
            if (instance == null)
            {
                instance = new BLEService();
                instance.UpdateCustomerDevices();
            }

            return instance;
        }
        #endregion

        /// <summary>
        /// Offline, it shows a toast and builds the list from the database alone. Online, it
        /// fetches the customer's devices, inserts rows for unknown Uuids and refreshes pairing for
        /// rows not marked for deletion, then builds the list the same way. An empty or null device
        /// list from the back end goes straight to InitBleDeviceModels.
        /// </summary>
        private async void UpdateCustomerDevices()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                UserDialogs.Instance.ErrorToast(AppResources.ErrorToastInternetContent, TimeSpan.FromMilliseconds(Constants.durationToast));
                InitBleDeviceModels();

                return;
            }

            CustomerDeviceListResponseModel customerDevices = await this.CustomerDeviceService.GetCustomerDevicesAsync();

            if (customerDevices.CustomerDeviceModels != null && customerDevices.CustomerDeviceModels.Count > 0)
            {
                // The user's rows are read once before the loop and matched by Uuid to choose
                // between insert and update.
                List<DBDeviceModel> dbDeviceModelList = App.Database.GetAllDBDeviceModelsByUser(Int32.Parse(_userIDPreferences));

                foreach (CustomerDeviceModel customerDevice in customerDevices.CustomerDeviceModels)
                {
                    DBDeviceModel dBDeviceModelFound = dbDeviceModelList.Find(x => x.Uuid == customerDevice.Uuid);

                    if (dBDeviceModelFound == null)
                    {
                        // Rows created here are flagged as coming from the back end, already
                        // activated there, and needing no patch or delete; ManufacturerName gets
                        // "-" because nothing here supplies one.
                        DBDeviceModel newdbDeviceModel = new DBDeviceModel
                        {
                            UserID = Int32.Parse(_userIDPreferences),

                            SerialNumber = customerDevice.SerialNumber,
                            Uuid = customerDevice.Uuid,
                            SkuCode = customerDevice.SKU,

                            IsBackendActivated = true,
                            IsFromBackend = true,
                            ToBePatchedFromBackend = false,
                            ToBeDeletedFromBackend = false,
                            ManufacturerName = "-",

                        };

                        // A version equal to the literal text "string" is stored as "-"; any other
                        // value, null included, is copied unchanged. The hardware version below
                        // follows the same rule.
                        if (customerDevice.FirmwareVersion == "string")
                        {
                            newdbDeviceModel.FirmwareVersion = "-";
                        }
                        else
                        {
                            newdbDeviceModel.FirmwareVersion = customerDevice.FirmwareVersion;
                        }

                        if (customerDevice.HardwareVersion == "string")
                        {
                            newdbDeviceModel.HardwareVersion = "-";
                        }
                        else
                        {
                            newdbDeviceModel.HardwareVersion = customerDevice.HardwareVersion;
                        }

                        // Asks the system for devices connected or paired that expose the data
                        // transfer service, then matches one whose Name equals the serial number.
                        // For example, a paired device whose Name equals the row's serial number
                        // gives the row that device's Id as GuidId and sets IsPaired true; no
                        // match leaves IsPaired false and GuidId at its default.
                        IReadOnlyList<IDevice> devicesConnectedOrPairedForAndroid = Adapter.GetSystemConnectedOrPairedDevices(new Guid[] { Guid.Parse(Constants.dataTransfertServiceUUID) });

                        if (devicesConnectedOrPairedForAndroid.Count == 0)
                        {
                            newdbDeviceModel.IsPaired = false;
                        }
                        else
                        {
                            IDevice connectedOrPairedDevice = devicesConnectedOrPairedForAndroid.FirstOrDefault(x => x.Name == newdbDeviceModel.SerialNumber);

                            if (connectedOrPairedDevice != null)
                            {
                                newdbDeviceModel.GuidId = connectedOrPairedDevice.Id;
                                newdbDeviceModel.IsPaired = true;
                            }
                            else
                            {
                                newdbDeviceModel.IsPaired = false;
                            }
                        }

                        // A failed insert is ignored, and because InitBleDeviceModels reads from
                        // the database, such a device is then missing from the list.
                        try
                        {
                            App.Database.SaveDBDeviceModel(newdbDeviceModel);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {
                        // Rows marked for deletion are skipped entirely; on platforms other than
                        // Android the existing row is saved back without changes.
                        if (!dBDeviceModelFound.ToBeDeletedFromBackend)
                        {
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                // This refresh runs on Android only and passes no service filter,
                                // unlike the insert path. A device with no matching name gets
                                // IsPaired false but keeps the GuidId stored earlier.
                                IReadOnlyList<IDevice> devicesConnectedOrPairedForAndroid = Adapter.GetSystemConnectedOrPairedDevices(null);

                                if (devicesConnectedOrPairedForAndroid.Count == 0)
                                {
                                    dBDeviceModelFound.IsPaired = false;
                                }
                                else
                                {
                                    IDevice connectedOrPairedDevice = devicesConnectedOrPairedForAndroid.FirstOrDefault(x => x.Name == dBDeviceModelFound.SerialNumber);

                                    if (connectedOrPairedDevice != null)
                                    {
                                        dBDeviceModelFound.IsPaired = true;
                                        dBDeviceModelFound.GuidId = connectedOrPairedDevice.Id;
                                    }
                                    else
                                    {
                                        dBDeviceModelFound.IsPaired = false;
                                    }
                                }
                            }

                            App.Database.SaveDBDeviceModel(dBDeviceModelFound);
                        }


                    }
                }

            }

            // Reached after both back-end cases, including an empty device list, so the list is
            // rebuilt whenever the sync finishes without throwing.
            InitBleDeviceModels();
        }

        /// <summary>
        /// Appends models for the user's database rows without clearing BLEDeviceModels first, so
        /// ClearDevicesList is needed before a second call to avoid duplicates. The steps run in
        /// order: build models and start consumption downloads, connect paired devices one at a
        /// time, read and queue each connected device, request puff data from the first, start the
        /// firmware check, then send "devicesListUpdated". As async void, it cannot be awaited by
        /// its caller.
        /// </summary>
        public async void InitBleDeviceModels()
        {


            foreach (DBDeviceModel dbdevice in App.Database.GetAllDBDeviceModelsByUser(Convert.ToInt32(_userIDPreferences)))
            {
                if (!dbdevice.ToBeDeletedFromBackend)
                {
                    BLEDeviceModel bleDeviceModel = new BLEDeviceModel
                    {
                        GuidId = dbdevice.GuidId,
                        SerialNumber = dbdevice.SerialNumber,
                        Uuid = dbdevice.Uuid,
                        ManufacturerName = dbdevice.ManufacturerName,
                        FirmwareVersion = dbdevice.FirmwareVersion,
                        HardwareVersion = dbdevice.HardwareVersion,
                        LastSynced = dbdevice.LastSynced,
                        IsPaired = dbdevice.IsPaired,
                        LastUsed = dbdevice.LastUsed
                    };

                    // List.Find returns null when no SKU has this code, so SkuModel may be null.
                    bleDeviceModel.SkuModel = App.Skus.Find(x => x.Code == dbdevice.SkuCode);

                    this.BLEDeviceModels.Add(bleDeviceModel);

                    // A missing sync cursor becomes "0", so the download starts from zero; the
                    // change is made on the row object and is not saved here.
                    if (dbdevice.LastConsumptionEventsSynced == null)
                    {
                        dbdevice.LastConsumptionEventsSynced = "0";
                    }

                    // Not awaited: each download runs alongside the rest of this method, with the
                    // current Unix time in seconds as its end.
                    _ = ConsumptionHelper.GetConsumptionEventsByDeviceAsync(dbdevice.SerialNumber, dbdevice.LastConsumptionEventsSynced, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
                }
            }

            //! Scan for known devices
            foreach (BLEDeviceModel bleDM in BLEDeviceModels)
            {
                // Connections are awaited one after another, so with three paired devices out of
                // range the loop can wait about three times timeoutConnectingBLE before the reads
                // start. Models loaded from the database carry no Device; a successful connection
                // attaches it through Update(device).
                if (bleDM.IsPaired)
                {
                    await ConnectToKnownDeviceAsync(bleDM.GuidId, Constants.timeoutConnectingBLE);
                }


            }

            foreach (BLEDeviceModel bleDm in this.BLEDeviceModels)
            {
                // Only devices connected at this point are read and queued; a device that failed
                // to connect is skipped here but stays in the list.
                if (bleDm.IsConnected)
                {
                    await bleDm.ReadData();
                    this.DevicesToRequest.Add(bleDm);


                }
            }

            // The first queued device is requested here; its request hands on to the others in DevicesToRequest.
            if (DevicesToRequest != null && DevicesToRequest.Count != 0)
            {
                BLEDeviceModel bleDeviceModel = DevicesToRequest.FirstOrDefault();

                if (bleDeviceModel != null)
                {
                    // Removed before awaiting the request, so the queue then holds only the
                    // devices still to be asked.
                    DevicesToRequest.Remove(bleDeviceModel);

                    await bleDeviceModel.RequestPuffData();
                }
            }

            // Started without awaiting, like the consumption requests: it marks the devices with an
            // older firmware once the back end answers.
            _ = DevicesHelper.CheckFirmwareVersionDevicesAsync();

            // Sent once all connections, reads and the first puff request have finished, so
            // subscribers see the resulting connection states.
            MessagingCenter.Send<BLEService>(this, "devicesListUpdated");
        }
        /// <summary>
        /// Returns true only when this call started a scan. On Android it first needs location
        /// permission, requested once when not granted, and enabled location services. It then
        /// waits until the Bluetooth state is known and scans if Bluetooth is on, the adapter is
        /// idle, and either refresh is set or the list is empty. For example, with two devices
        /// listed and refresh false it returns false without scanning.
        /// </summary>
        public async Task<bool> TryStartScanning(bool refresh = false)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                {
                    if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                    {
                        return false;
                    }
                }

                // When location services are off, the user is alerted and sent to the settings
                // screen, and false is returned; scanning needs a later call once the setting is
                // on.
                if (!DependencyService.Get<IDeviceOrientationService>(DependencyFetchTarget.GlobalInstance).IsLocationServiceEnabled())
                {
                    await UserDialogs.Instance.AlertAsync(AppResources.LocationServiceContent, AppResources.LocationServiceTitle, null, null);
                    DependencyService.Get<IDeviceOrientationService>(DependencyFetchTarget.GlobalInstance).OpenLocationSettings();
                    return false;
                }
            }

            // The returned state is discarded; awaiting it makes sure State has left Unknown
            // before IsStateOn is read.
            await GetBluetoothState(BluetoothLe);
            
            if (this.IsStateOn)
            {
                if (refresh || this.BLEDeviceModels.Any() == false)
                {
                    if (!IsScanning)
                    {
                        ScanForDevices();
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Completes at once when the state is known. Otherwise a handler that removes itself
        /// completes the task on the first StateChanged; if no change ever comes, the task never
        /// completes and TryStartScanning keeps waiting.
        /// </summary>
        private Task<BluetoothState> GetBluetoothState(IBluetoothLE ble)
        {
            var tcs = new TaskCompletionSource<BluetoothState>();
            if (ble.State != BluetoothState.Unknown)
            {
                tcs.SetResult(ble.State);
            }
            else
            {// listen for state changes 
                EventHandler<BluetoothStateChangedArgs> handler = null;
                handler = (o, e) =>
                {
                    BluetoothLe.StateChanged -= handler;
                    tcs.SetResult(e.NewState);
                };
                BluetoothLe.StateChanged += handler;
            }
            return tcs.Task;
        }

        // Scan for everything. Show all devices
        private async void ScanForDevices()
        {
            // A fresh source for each scan; TryStartScanning calls this only when the adapter is
            // not scanning, and StopScanning uses the source to end the scan early.
            _cancellationTokenSource = new CancellationTokenSource();
            this.Adapter.ScanMode = ScanMode.LowLatency;

            // The await returns when the scan ends by timeout or cancellation; because this method
            // is async void, TryStartScanning has already returned true by then.
            await Adapter.StartScanningForDevicesAsync(_cancellationTokenSource.Token);
        }

        /// <summary>
        /// An existing model with the same GuidId is refreshed; an unknown device is added with its
        /// Device and Id and announced through "devicesListUpdated". The live collection itself is
        /// returned, not a copy.
        /// </summary>
        public ObservableCollection<BLEDeviceModel> AddOrUpdateDevice(IDevice device)
        {
            BLEDeviceModel bleDeviceModel = this.BLEDeviceModels.FirstOrDefault(d => d.GuidId == device.Id);

            if (bleDeviceModel != null)
            {
                bleDeviceModel.Update();
            }
            else
            {
                this.BLEDeviceModels.Add(new BLEDeviceModel { Device = device, GuidId = device.Id });
                MessagingCenter.Send<BLEService>(this, "devicesListUpdated");
            }
            return this.BLEDeviceModels;
        }

        /// <summary>
        /// Drops the scan source once a scan ends or is stopped, leaving the field null so the next
        /// ScanForDevices starts with its own.
        /// </summary>
        private void CleanupCancellationToken()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
                StopScanning();
            }
        }

        /// <summary>
        /// Used by StopConnecting; afterwards the pending ConnectToKnownDeviceAsync call no longer
        /// finds its source in the field and leaves the field alone in its finally.
        /// </summary>
        private void CleanupCancellationTokenKnownDevice()
        {
            if (_cancellationTokenSourceKnownDevice != null)
            {
                _cancellationTokenSourceKnownDevice.Dispose();
                _cancellationTokenSourceKnownDevice = null;
            }
        }

        /// <summary>
        /// Connects a model that already holds a Device, such as one found by a scan. Returns true
        /// on success and false when Bluetooth is off, when the connect faults or throws, or when
        /// the timeout wins. Unlike ConnectToKnownDeviceAsync it raises no
        /// ConnectingTimeoutElapsed.
        /// </summary>
        public async Task<bool> ConnectDeviceAsync(BLEDeviceModel bleDeviceModel)
        {
            if (!this.IsStateOn)
            {
                return false;
            }

            // The timeout comes from Task.WhenAny; when the delay wins, this token cancels the
            // connect before false is returned.
            CancellationTokenSource tokenSource = new CancellationTokenSource();

            try
            {
                var connectTask = Adapter.ConnectToDeviceAsync(bleDeviceModel.Device, new ConnectParameters(forceBleTransport: true), tokenSource.Token);

                // Whichever task finishes first wins. For example, if the delay of
                // timeoutConnectingBLE milliseconds ends before the connect task, the else branch
                // cancels the token and returns false without awaiting the connect task.
                var completedTask = await Task.WhenAny(connectTask, Task.Delay(Constants.timeoutConnectingBLE));
                if (completedTask == connectTask)
                {
                    // The fault is read from the finished task instead of awaiting it, so no
                    // exception is thrown here. A message containing "Peer removed pairing
                    // information" gets an alert; any other fault shows its message as a toast.
                    if (completedTask.IsFaulted)
                    {
                        if (completedTask.Exception.Message.Contains("Peer removed pairing information"))
                        {
                            await UserDialogs.Instance.AlertAsync(AppResources.AlertPeerRemovedContent, AppResources.AlertErrorTitle);
                        }
                        else
                        {
                            UserDialogs.Instance.ErrorToast(completedTask.Exception.Message, TimeSpan.FromMilliseconds(Constants.durationToast));
                        }

                                                
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    tokenSource.Cancel();
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown while starting the connect; apart from the
                // peer-removed alert, such a failure shows nothing.
                if (ex.Message.Contains("Peer removed pairing information"))
                {
                    await UserDialogs.Instance.AlertAsync(AppResources.AlertPeerRemovedContent, AppResources.AlertErrorTitle);
                }
                return false;
            }
            finally
            {
                // Runs on every return path, refreshing the model's connection state after
                // success, fault or timeout.
                bleDeviceModel.Update();
                tokenSource.Dispose();
            }
        }

        /// <summary>
        ///  Connect to a known guid device
        /// </summary>
        /// <param name="guidDevice"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public async Task<bool> ConnectToKnownDeviceAsync(Guid guidDevice, int timeout)
        {
            // With Bluetooth off it returns false before touching the token field and without
            // raising ConnectingTimeoutElapsed.
            if (!this.IsStateOn)
            {
                return false;
            }

            // The same source goes into the field, where StopConnecting can cancel it, and into a
            // local used by the finally below.
            var cancellationTokenSource = _cancellationTokenSourceKnownDevice = new CancellationTokenSource();

            try
            {
                // The timeout is in milliseconds; for example, 10000 cancels the token 10 seconds
                // later if no connection has been made. Both catch blocks raise
                // ConnectingTimeoutElapsed, so a timeout and a failure end the same way apart from
                // the peer-removed alert.
                cancellationTokenSource.CancelAfter(timeout);

                IDevice device = await Adapter.ConnectToKnownDeviceAsync(guidDevice, new ConnectParameters(forceBleTransport: true), cancellationTokenSource.Token);
                // update if already known
                BLEDeviceModel foundBleDeviceModel = this.BLEDeviceModels.FirstOrDefault(d => d.GuidId == device.Id);

                // A device not yet in the list gets a new model and a "devicesListUpdated"
                // message; a known one receives the connected device through Update(device).
                if (foundBleDeviceModel == null)
                {
                    foundBleDeviceModel = new BLEDeviceModel { Device = device };
                    foundBleDeviceModel.Update();
                    this.BLEDeviceModels.Add(foundBleDeviceModel);
                    MessagingCenter.Send<BLEService>(this, "devicesListUpdated");
                }
                else
                {
                    foundBleDeviceModel.Update(device);
                }

                return true;
            }

            catch (TaskCanceledException)
            {
                // OnConnectingTimeoutElapsed then sets IsConnectingError on the model with this
                // Guid, which also stops the disconnect handlers from retrying that device.
                this.ConnectingTimeoutElapsed?.Invoke(this, guidDevice);
                return false;
            }
            catch (Exception ex)
            {
                ConnectingTimeoutElapsed?.Invoke(this, guidDevice);
                if (ex.Message.Contains("Peer removed pairing information"))
                {
                    await UserDialogs.Instance.AlertAsync(AppResources.AlertPeerRemovedContent, AppResources.AlertErrorTitle);
                }
                return false;
            }
            finally
            {
                // StopConnecting may already have disposed and cleared the field, and a later call
                // may have replaced it, so only this call's own source is disposed and cleared.
                cancellationTokenSource.Dispose();
                if (_cancellationTokenSourceKnownDevice == cancellationTokenSource)
                {
                    _cancellationTokenSourceKnownDevice = null;
                }
            }
        }

        /// <summary>
        /// Detaches the model's own subscriptions before dropping it from the list. It always
        /// returns true, announces a change only when the model was in the list, and neither
        /// disconnects the device nor touches the database.
        /// </summary>
        public async Task<bool> RemoveDeviceModelAsync(BLEDeviceModel bleDeviceModel)
        {
            bleDeviceModel.UnsubscribeEvents();
            await bleDeviceModel.UnsubBLEEvents();

            if (this.BLEDeviceModels.Remove(bleDeviceModel))
            {
                MessagingCenter.Send<BLEService>(this, "devicesListUpdated");
            }

            return true;
        }

        /// <summary>
        /// A device that is not connected returns true at once, but the finally still runs: the
        /// model is refreshed, 500 ms pass and HideLoading is called. A failed disconnect shows a
        /// toast and returns false.
        /// </summary>
        public async Task<bool> DisconnectDevice(BLEDeviceModel device)
        {
            try
            {
                if (!device.IsConnected)
                {
                    return true;
                }

                UserDialogs.Instance.ShowLoading($"Disconnecting {device.SerialNumber}...");
                await Adapter.DisconnectDeviceAsync(device.Device);

                return true;
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.ErrorToast("Error disconnect device: " + ex.Message, TimeSpan.FromMilliseconds(Constants.durationToast));
                return false;
            }
            finally
            {
                device.Update();
                await Task.Delay(500);
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Each of the four Load helpers returns null on any exception, so callers must check for
        /// null before using the result.
        /// </summary>
        public async Task<IReadOnlyList<IService>> LoadServices(IDevice device)
        {
            try
            {
                return await device.GetServicesAsync();
            }
            catch (Exception)
            {
                return await Task.FromResult<IReadOnlyList<IService>>(null);
            }
        }

        public async Task<IService> LoadService(IDevice device, Guid serviceGuid)
        {
            try
            {
                return await device.GetServiceAsync(serviceGuid);
            }
            catch (Exception)
            {
                return await Task.FromResult<IService>(null);
            }
        }

        public async Task<IReadOnlyList<ICharacteristic>> LoadCharacteristics(IService service)
        {
            try
            {
                return await service.GetCharacteristicsAsync();
            }
            catch (Exception)
            {
                return await Task.FromResult<IReadOnlyList<ICharacteristic>>(null);
            }
        }

        public async Task<ICharacteristic> LoadCharacteristic(IService service, Guid guidCharacteristic)
        {
            try
            {
                return await service.GetCharacteristicAsync(guidCharacteristic);
            }
            catch (Exception)
            {
                return await Task.FromResult<ICharacteristic>(null);
            }
        }

        /// <summary>
        /// Returns null both for a null characteristic and for a failed read, so null does not tell
        /// the two apart.
        /// </summary>
        public async Task<byte[]> ReadValueAsync(ICharacteristic characteristic)
        {
            if (characteristic is null)
            {
                return await Task.FromResult<byte[]>(null);
            }

            try
            {
                return await characteristic.ReadAsync();
            }
            catch (Exception)
            {
                return await Task.FromResult<byte[]>(null);
            }
        }
        /// <summary>
        /// The write runs on the main thread, marshalled there when needed, and false covers both a
        /// refused write and an exception. It uses whatever WriteType the characteristic holds, so
        /// after WriteWithoutResponseValue has set WithoutResponse on the same object, this method
        /// writes without response too.
        /// </summary>
        public async Task<bool> WriteValue(ICharacteristic characteristic, byte[] bytes)
        {
            try
            {
                bool result = false;

                if (MainThread.IsMainThread)
                {
                    result = await characteristic.WriteAsync(bytes);
                }
                else
                {
                    result = await MainThread.InvokeOnMainThreadAsync<bool>(async () => await characteristic.WriteAsync(bytes));
                }

                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the write to the main thread and returns before it runs; errors are swallowed, so
        /// the caller gets no result. The WriteType change stays on the characteristic after this
        /// call.
        /// </summary>
        public void WriteWithoutResponseValue(ICharacteristic characteristic, byte[] bytes)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    characteristic.WriteType = CharacteristicWriteType.WithoutResponse;
                    await characteristic.WriteAsync(bytes);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Returns false when notifications could not be started, including for a null
        /// characteristic, whose call throws inside the try.
        /// </summary>
        public async Task<bool> StartUpdates(ICharacteristic characteristic)
        {
            try
            {
                await characteristic.StartUpdatesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike StartUpdates it checks for null explicitly; null and failure both give false.
        /// </summary>
        public async Task<bool> StopUpdates(ICharacteristic characteristic)
        {
            try
            {
                if (characteristic == null)
                {
                    return false;
                }

                await characteristic.StopUpdatesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Cancelling the token ends the adapter scan that ScanForDevices is awaiting; then the
        /// source is disposed and cleared.
        /// </summary>
        public void StopScanning()
        {
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                CleanupCancellationToken();
            }
        }

        /// <summary>
        /// Cancels the pending known-device connection, whose await then throws; that call raises
        /// ConnectingTimeoutElapsed for its device and returns false.
        /// </summary>
        public void StopConnecting()
        {
            if (_cancellationTokenSourceKnownDevice != null)
            {
                _cancellationTokenSourceKnownDevice.Cancel();
                CleanupCancellationTokenKnownDevice();
            }
        }

        /// scan Timeout event function handler
        private void ScanTimeoutElapsed(object sender, EventArgs args)
        {
            // The adapter ended the scan on its own timeout, so only the token source is left to
            // release.
            this.CleanupCancellationToken();
        }

        /// <summary>
        /// Attaches the same handlers as the constructor; call it only after UnsubscribeAllEvents,
        /// or each event will reach its handler twice.
        /// </summary>
        public void SubscribeAllEvents()
        {
            BluetoothLe.StateChanged += OnStateChanged;
            this.ConnectingTimeoutElapsed += OnConnectingTimeoutElapsed;
            Adapter.ScanTimeoutElapsed += ScanTimeoutElapsed;
            Adapter.DeviceDisconnected += OnDeviceDisconnected;
            Adapter.DeviceConnectionLost += OnDeviceConnectionLost;
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing, so this can be called more than
        /// once.
        /// </summary>
        public void UnsubscribeAllEvents()
        {
            BluetoothLe.StateChanged -= OnStateChanged;
            this.ConnectingTimeoutElapsed -= OnConnectingTimeoutElapsed;
            Adapter.ScanTimeoutElapsed -= ScanTimeoutElapsed;
            Adapter.DeviceDisconnected -= OnDeviceDisconnected;
            Adapter.DeviceConnectionLost -= OnDeviceConnectionLost;
        }

        public void ClearDevicesList()
        {
            // Empties only BLEDeviceModels; DevicesToRequest and the database are left as they
            // are.
            this.BLEDeviceModels.Clear();
        }

        public void DisposeCurrentInstance()
        {
            // Only clears the static reference; this object keeps its handlers on the shared
            // adapter until UnsubscribeAllEvents is called on it.
            instance = null;
        }
        #region EVENTS
        private void OnConnectingTimeoutElapsed(object sender, Guid args)
        {
            // Ignored while Bluetooth is off, since OnStateChanged already marks every model with
            // IsConnectingError then.
            if (this.IsStateOn)
            {
                BLEDeviceModel bleDeviceModel = BLEDeviceModels.FirstOrDefault(d => d.GuidId == args);

                if (bleDeviceModel != null)
                {
                    bleDeviceModel.IsConnecting = false;
                    bleDeviceModel.IsConnectingError = true;
                    bleDeviceModel.Update();
                }
            }

        }

        /// <summary>
        /// Refreshes the model for the lost device. When Bluetooth is on and the model is paired
        /// and neither connecting nor in error, it reconnects and reads the device's data. A failed
        /// reconnect sets IsConnectingError through ConnectingTimeoutElapsed, so later losses of
        /// that device do not retry while the flag stays set.
        /// </summary>
        private async void OnDeviceConnectionLost(object sender, DeviceErrorEventArgs args)
        {
            var bleDeviceModel = this.BLEDeviceModels.FirstOrDefault(d => d.GuidId == args.Device.Id);

            if (bleDeviceModel != null)
            {
                bleDeviceModel.Update();

                if (this.IsStateOn)
                {
                    if (!bleDeviceModel.IsConnectingError && !bleDeviceModel.IsConnecting)
                    {
                        if (bleDeviceModel.IsPaired)
                        {
                            if (await ConnectToKnownDeviceAsync(bleDeviceModel.GuidId, Constants.timeoutConnectingBLE))
                            {
                                await bleDeviceModel.ReadData();
                            }
                        }
                    }
                }
            }

            // Checked outside the model lookup, so the toast also appears for devices not in the
            // list.
            if (!this.IsStateOn)
            {
                UserDialogs.Instance.ErrorToast(AppResources.BleOffTitle, TimeSpan.FromMilliseconds(Constants.durationToast));
            }

            return;
        }

        /// <summary>
        /// When Bluetooth goes off, pending connections and the scan are cancelled and every model
        /// is marked with IsConnectingError. In both directions each model holding a Device goes
        /// through AddOrUpdateDevice, which refreshes it when its GuidId matches.
        /// </summary>
        private void OnStateChanged(object sender, BluetoothStateChangedArgs args)
        {
            if (!this.IsStateOn)
            {
                this.StopConnecting();
                this.StopScanning();
            }

            foreach (BLEDeviceModel bleDeviceModel in this.BLEDeviceModels)
            {
                if (!this.IsStateOn)
                {
                    bleDeviceModel.IsConnectingError = true;
                }

                if (bleDeviceModel.Device != null)
                {
                    AddOrUpdateDevice(bleDeviceModel.Device);
                }
            }
        }

        /// <summary>
        /// Treats an ordinary disconnect like a lost connection: refresh, then reconnect and read a
        /// paired device when Bluetooth is on and no connection attempt is running or has failed.
        /// </summary>
        private async void OnDeviceDisconnected(object sender, DeviceEventArgs args)
        {

            var bleDeviceModel = this.BLEDeviceModels.FirstOrDefault(d => d.GuidId == args.Device.Id);

            if (bleDeviceModel != null)
            {
                bleDeviceModel.Update();

                if (this.IsStateOn)
                {
                    if (!bleDeviceModel.IsConnectingError && !bleDeviceModel.IsConnecting)
                    {
                        if (bleDeviceModel.IsPaired)
                        {
                            if (await ConnectToKnownDeviceAsync(bleDeviceModel.GuidId, Constants.timeoutConnectingBLE))
                            {
                                await bleDeviceModel.ReadData();
                            }
                        }
                    }
                }
            }

            if (!this.IsStateOn)
            {
                UserDialogs.Instance.ErrorToast(AppResources.BleOffTitle, TimeSpan.FromMilliseconds(Constants.durationToast));
            }

            return;


        }
        #endregion
    }
}
