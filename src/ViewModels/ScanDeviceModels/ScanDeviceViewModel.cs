/*
 * Drives the screen that finds, connects and registers one expected BLE device. The constructor
 * keeps the expected serial from the scanned string, subscribes to the shared BLEService adapter
 * events and starts a scan. The adapter callbacks then move the view between the scanning,
 * connecting, connected and error states through the bound flags and the three animations. A
 * discovered device whose name matches the expected serial is connected and held in
 * _currentDeviceConnected, which the disconnect callbacks clear again. FinishCommand detaches the
 * handlers, reads the device data, optionally activates it on the backend, stores it in the local
 * database and closes the modal page, while cancel and back undo the work.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Quavefen.Extensions;
using System.Linq;
using Xamarin.Essentials;
using System.Threading.Tasks;
using Quavefen.Services;
using Quavefen.Resources;
using Lottie.Forms;
using Quavefen.Models;
using Quavefen.Helpers;
using Acr.UserDialogs;

namespace Quavefen.ViewModels.ScanDeviceModels
{
    /// <summary>
    /// The bool flags below are set together by SetScanningUIAsync, SetConnectingUI, SetConnectedUI
    /// and SetErrorUI, so the bound view shows one of scanning, connecting, connected or error;
    /// SetErrorUI leaves IsDeviceConnected as it was.
    /// </summary>
    public class ScanDeviceViewModel : BaseViewModel
    {
        /// <summary>
        /// Besides driving the view, this flag decides whether StopBLEConnecting asks the service
        /// to cancel a connection.
        /// </summary>
        private bool _isConnecting;
        public bool IsConnecting
        {
            get => _isConnecting;
            set => SetProperty(ref _isConnecting, value);
        }

        private string _titleText;
        public string TitleText
        {
            get => _titleText;
            set => SetProperty(ref _titleText, value);
        }

        private string _contentText;
        public string ContentText
        {
            get => _contentText;
            set => SetProperty(ref _contentText, value);
        }

        private string _titleErrorText;
        public string TitleErrorText
        {
            get => _titleErrorText;
            set => SetProperty(ref _titleErrorText, value);
        }

        private string _contentErrorText;
        public string ContentErrorText
        {
            get => _contentErrorText;
            set => SetProperty(ref _contentErrorText, value);
        }

        /// <summary>
        /// Besides driving the view, this flag decides whether StopBLEScanning asks the service to
        /// stop scanning.
        /// </summary>
        private bool _isScanning;
        public bool IsScanning
        {
            get => _isScanning;
            set => SetProperty(ref _isScanning, value);
        }

        /// <summary>
        /// Also read by DisconnectDevice, which only calls the service while this is true.
        /// </summary>
        private bool _isDeviceConnected;
        public bool IsDeviceConnected
        {
            get => _isDeviceConnected;
            set => SetProperty(ref _isDeviceConnected, value);
        }

        private bool _isError;
        public bool IsError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        private bool _isRetryButtonVisible;
        public bool IsRetryButtonVisible
        {
            get => _isRetryButtonVisible;
            set => SetProperty(ref _isRetryButtonVisible, value);
        }

        /// <summary>
        /// Set true only when the adapter reports Unauthorized, to offer the settings page.
        /// </summary>
        private bool _isBtnAuthorizeBleVisible;
        public bool IsBtnAuthorizeBleVisible
        {
            get => _isBtnAuthorizeBleVisible;
            set => SetProperty(ref _isBtnAuthorizeBleVisible, value);
        }

        private readonly INavigation _navigation;
        private readonly BLEService _bleService;
        /// <summary>
        /// The connected device matching the expected serial; null until ConnectDeviceAsync
        /// succeeds, and reset when scanning restarts or when the disconnect and connection-lost
        /// handlers see this device drop.
        /// </summary>
        private BLEDeviceModel _currentDeviceConnected;
        /// <summary>
        /// Resolved from DependencyService on every access rather than cached.
        /// </summary>
        public ICustomerDeviceService CustomerDeviceService => DependencyService.Get<ICustomerDeviceService>();
        
        /// <summary>
        /// Last '/'-separated segment of the scanned string; the event handlers and SKU logic slice
        /// it, and RemoveAndDisconnectDevice sets it to null.
        /// </summary>
        private string _deviceSerialNumberExpected;
        private AnimationView _loaderAnimation;
        private AnimationView _successAnimation;
        private AnimationView _errorAnimation;
        /// <summary>
        /// Read from Preferences on every access; int.Parse on it throws when the stored userID is
        /// absent (the empty default) or not numeric, so every database lookup here needs a numeric
        /// userID stored.
        /// </summary>
        private string _userIDPreferences => Preferences.Get("userID", string.Empty);
        /// <summary>
        /// When true, backend activation is skipped in FinishCommand and the saved record is marked
        /// IsFromBackend.
        /// </summary>
        private bool _bypassBarcodePage;

        /// <summary>
        /// Split('/').Last() keeps the whole string when it has no '/', e.g. "X1-07" stays "X1-07"
        /// and "p/q/X1-07" gives "X1-07". The handlers are subscribed before CheckStatusBLE starts
        /// the scan, so a discovery or timeout during the first scan reaches them.
        /// </summary>
        public ScanDeviceViewModel(INavigation navigation,string deviceSerialNumberExpected, AnimationView loaderAnimation, AnimationView successAnimation, AnimationView errorAnimation, bool bypassBarcodePage)
        {
            _navigation = navigation;
            _loaderAnimation = loaderAnimation;
            _successAnimation = successAnimation;
            _errorAnimation = errorAnimation;
            _bypassBarcodePage = bypassBarcodePage;

            // Obtenemos la última parte del qrString (el número de serie del dispositivo)
            _deviceSerialNumberExpected = deviceSerialNumberExpected.Split('/').Last();

            _bleService = BLEService.GetInstance();

            SubscribeEventsBLE();

            InitCancelCommand();
            InitBackBtnCommand();
            InitRetryCommand();
            InitAuthorizeBleCommand();
            InitFinishCommand();

            CheckStatusBLE();
        }

        private ICommand _cancelCommand;
        public ICommand CancelCommand
        {
            get => _cancelCommand;
            set => SetProperty(ref _cancelCommand, value);
        }
        /// <summary>
        /// Asks for confirmation first; only on acceptance is the device removed, disconnected and
        /// the page popped.
        /// </summary>
        private void InitCancelCommand()
        {
            CancelCommand = new Command(async () =>
            {
                var userAcceptCancel = await UserDialogs.Instance.ConfirmAsync(AppResources.AlertCancelScanning, null, AppResources.AlertCancelTrue, AppResources.AlertCancelFalse);
                if (userAcceptCancel)
                {
                    await RemoveAndDisconnectDevice();
                    await _navigation.PopAsync();
                }
            });
        }

        private ICommand _backBtnCommand;
        public ICommand BackBtnCommand
        {
            get => _backBtnCommand;
            set => SetProperty(ref _backBtnCommand, value);
        }

        /// <summary>
        /// Same teardown as cancel, without the confirmation dialog.
        /// </summary>
        private void InitBackBtnCommand()
        {
            BackBtnCommand = new Command(async () =>
            {
                // Se desconecta y se borra el dispositivo de la lista
                await RemoveAndDisconnectDevice();
                await _navigation.PopAsync();
            });
        }

        /// <summary>
        /// A device whose local record for this user is marked IsFromBackend stays in the service
        /// list; any other device, stored or not, is removed. Disconnect is attempted only while
        /// the model reports connected and the adapter is On, and DisconnectDevice additionally
        /// requires IsDeviceConnected. Clearing the expected serial and StopAllTasks run even when
        /// no device is held; the handlers slice that serial, and StopAllTasks detaches them.
        /// Always returns true.
        /// </summary>
        private async Task<bool> RemoveAndDisconnectDevice()
        {
            // Se desconecta y se borra el dispositivo de la lista
            if (_currentDeviceConnected != null)
            {
                var dBDeviceModel = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences), _currentDeviceConnected.Device.Name);
                if (dBDeviceModel != null)
                {
                    if (!dBDeviceModel.IsFromBackend)
                    {
                        await _bleService.RemoveDeviceModelAsync(_currentDeviceConnected);
                    }
                }
                else
                {
                    await _bleService.RemoveDeviceModelAsync(_currentDeviceConnected);

                }

                if (_currentDeviceConnected != null && _currentDeviceConnected.IsConnected && (_bleService.State == Plugin.BLE.Abstractions.Contracts.BluetoothState.On))
                {
                    await DisconnectDevice(_currentDeviceConnected);
                }
            }

            _deviceSerialNumberExpected = null;
            StopAllTasks();

            return true;
        }

        private ICommand _finishCommand;
        public ICommand FinishCommand
        {
            get => _finishCommand;
            set => SetProperty(ref _finishCommand, value);
        }

        /// <summary>
        /// Backs FinishCommand's CanExecute; starts true so the button is usable once the page
        /// opens.
        /// </summary>
        private bool _isBtnFinishEnabled = true;
        private void InitFinishCommand()
        {
            FinishCommand = new Command(async () =>
            {
                // Disables the button through CanExecute while the async work runs. The paths
                // that pop the page leave it disabled.
                _isBtnFinishEnabled = false;
                RefreshCanExecutes();

                // Hides any open loading dialog and waits 500 ms before showing a fresh one.
                UserDialogs.Instance.HideLoading();
                await Task.Delay(500);
                UserDialogs.Instance.ShowLoading(AppResources.Loading);

                // Handlers stay detached for the rest of the command, so a disconnect callback
                // cannot clear _currentDeviceConnected while its data is read and saved; only the
                // early-return branch below reattaches them.
                ResetBLEEvents();

                if (_currentDeviceConnected == null)
                {
                    await Task.Delay(500);
                    UserDialogs.Instance.HideLoading();
                    // The device went away after connecting: the error state offers a new search.
                    SubscribeEventsBLE();
                    SetErrorUI();
                    _isBtnFinishEnabled = true;
                    RefreshCanExecutes();
                    return;
                }

                // Bypass path: no backend call; SaveBLEDeviceInDB marks the record IsFromBackend
                // because _bypassBarcodePage is true.
                if (_bypassBarcodePage)
                {
                    if (!await ReadDataDevicePaired())
                    {
                        await RemoveAndDisconnectDevice();
                        await _navigation.PopAsync();
                        return;
                    }

                    // The SKU code is the last two characters of the expected serial, e.g. "X1-07"
                    // gives "07", and SkuModel becomes the App.Skus entry with that code.
                    var skuCode = _deviceSerialNumberExpected.Substring(_deviceSerialNumberExpected.Length - 2);
                    _currentDeviceConnected.SkuModel = App.Skus.Find(x => x.Code == skuCode);
                    SaveBLEDeviceInDB();
                }
                else
                {
                    // Non-bypass path: the device must be read successfully, then activated on the
                    // backend before it is stored.
                    if (!await ReadDataDevicePaired())
                    {
                        await RemoveAndDisconnectDevice();
                        await _navigation.PopAsync();
                        return;
                    }

                    var skuCode = _deviceSerialNumberExpected.Substring(_deviceSerialNumberExpected.Length - 2);
                    _currentDeviceConnected.SkuModel = App.Skus.Find(x => x.Code == skuCode);

                    var response = await CustomerDeviceService.ActivateCustomerDeviceAsync(_currentDeviceConnected);
                    // A null ErrorResponseModel is taken as success and the device is stored.
                    if (response.ErrorResponseModel == null)
                    {
                        SaveBLEDeviceInDB();
                    }
                    else
                    {
                        await UserDialogs.Instance.AlertAsync(response.ErrorResponseModel.Message, AppResources.AlertErrorTitle, AppResources.AlertErrorButtonConfirm);

                        // For error code 5 only: a device with no local record for this user is
                        // removed from the service list and disconnected, while one that has a
                        // record is saved again. Any other code stores nothing, and the flow still
                        // reaches the firmware check and closes the page below.
                        if (response.ErrorResponseModel.Code == 5)
                        {
                            var dBDeviceModel = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences), _currentDeviceConnected.Device.Name);
                            if (dBDeviceModel == null)
                            {
                                // Se desconecta y se borra el dispositivo de la lista
                                await _bleService.RemoveDeviceModelAsync(_currentDeviceConnected);
                                if (_currentDeviceConnected != null && _currentDeviceConnected.IsConnected && (_bleService.State == Plugin.BLE.Abstractions.Contracts.BluetoothState.On))
                                {
                                    await DisconnectDevice(_currentDeviceConnected);
                                }
                            }
                            else
                            {
                                SaveBLEDeviceInDB();
                            }
                        }
                    }
                }

                // CheckFirmwareVersionDevicesAsync actualiza la variable global
                await DevicesHelper.CheckFirmwareVersionDevicesAsync();
                
                // Every path that reaches here, including backend errors, waits 500 ms, hides the
                // loader and pops the modal page; the read-failure paths above pop with PopAsync
                // instead and leave the button disabled.
                await Task.Delay(500);
                UserDialogs.Instance.HideLoading();

                await _navigation.PopModalAsync();
                // Re-enabled only after the modal page has been popped.
                _isBtnFinishEnabled = true;
                RefreshCanExecutes();
            }, () =>
            {
                return _isBtnFinishEnabled;
            });
        }

        /// <summary>
        /// Raises CanExecuteChanged on FinishCommand so bound buttons re-query _isBtnFinishEnabled;
        /// the call is posted to the main thread.
        /// </summary>
        void RefreshCanExecutes()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                (FinishCommand as Command).ChangeCanExecute();
            });
        }

        /// <summary>
        /// Relies on _currentDeviceConnected being non-null, which FinishCommand checks first.
        /// IsPaired mirrors whether ReadData succeeded; on failure the user sees the not-paired
        /// alert and the callers then remove the device and pop the page.
        /// </summary>
        private async Task<bool> ReadDataDevicePaired()
        {
            if (await _currentDeviceConnected.ReadData())
            {
                _currentDeviceConnected.IsPaired = true;
                return true;
            }
            else
            {
                _currentDeviceConnected.IsPaired = false;

                await UserDialogs.Instance.AlertAsync(AppResources.DeviceNotPairedContent, AppResources.AlertErrorTitle, null);
                return false;
            }
        }

        private ICommand _retryCommand;
        public ICommand RetryCommand
        {
            get => _retryCommand;
            set => SetProperty(ref _retryCommand, value);
        }

        /// <summary>
        /// Retry reruns the Bluetooth check, which restarts scanning when the adapter is on and
        /// otherwise shows the Bluetooth error.
        /// </summary>
        private void InitRetryCommand()
        {
            RetryCommand = new Command(() =>
            {
                CheckStatusBLE();
            });
        }

        private ICommand _authorizeBleCommand;
        public ICommand AuthorizeBleCommand
        {
            get => _authorizeBleCommand;
            set => SetProperty(ref _authorizeBleCommand, value);
        }

        /// <summary>
        /// Opens the app's system settings page so Bluetooth permission can be granted; the button
        /// is visible only in the Unauthorized state.
        /// </summary>
        private void InitAuthorizeBleCommand()
        {
            AuthorizeBleCommand = new Command(() =>
            {
                AppInfo.ShowSettingsUI();
            });
        }

        /// <summary>
        /// Adapter on: reset to the scanning state and scan; otherwise show the error text for the
        /// current adapter state.
        /// </summary>
        public void CheckStatusBLE()
        {
            if (_bleService.IsStateOn)
            {
                SetScanningUIAsync();
            }
            else
            {
                SetErrorUI(true);
            }
        }

        /// <summary>
        /// Each call adds the five handlers again, so it has to be balanced by ResetBLEEvents;
        /// FinishCommand detaches before its one resubscribe, so no handler is attached twice
        /// there.
        /// </summary>
        public void SubscribeEventsBLE()
        {
            _bleService.Adapter.ScanTimeoutElapsed += ScanTimeoutElapsed;
            _bleService.BluetoothLe.StateChanged += OnStateChanged;
            _bleService.Adapter.DeviceDiscovered += OnDeviceDiscovered;
            _bleService.Adapter.DeviceDisconnected += OnDeviceDisconnected;
            _bleService.Adapter.DeviceConnectionLost += OnDeviceConnectionLost;
        }

        /// <summary>
        /// Clears the held device first, so ScanTimeoutElapsed reports not-found if the new scan
        /// finds nothing. When TryStartScanning returns false, the not-found error with Retry
        /// replaces the scanning state and the animations are left to SetErrorUI.
        /// </summary>
        private async void SetScanningUIAsync()
        {
            _currentDeviceConnected = null;

            TitleText = AppResources.ScanningDeviceTitle;
            ContentText = string.Empty;
            IsScanning = true;
            IsConnecting = false;
            IsDeviceConnected = false;
            IsError = false;
            IsBtnAuthorizeBleVisible = false;
            IsRetryButtonVisible = false;

            if (!await _bleService.TryStartScanning(true))
            {
                SetErrorUI();
            }
            else
            {
                // Animation calls are posted to the main thread and any exception they throw is
                // ignored; the loader plays while the error and success animations are stopped.
                Device.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        _errorAnimation.StopAnimation(); // cuando se repite se pone en loop el nuevo plag
                        _loaderAnimation.PlayAnimation();
                        _successAnimation.StopAnimation();
                    }
                    catch (Exception)
                    {

                    }
                });
            }
        }

        /// <summary>
        /// Shown while ConnectDeviceAsync runs; it changes no animation, so the loader started by
        /// scanning keeps playing.
        /// </summary>
        private void SetConnectingUI()
        {
            TitleText = AppResources.ConnectingTitle;
            ContentText = string.Empty;
            IsScanning = false;
            IsConnecting = true;
            IsDeviceConnected = false;
            IsError = false;
            IsBtnAuthorizeBleVisible = false;
            IsRetryButtonVisible = false;
        }

        /// <summary>
        /// With bleError the texts depend on the adapter state: only Unauthorized and Off set them,
        /// so any other state keeps the previous error texts. Retry is hidden there because
        /// OnStateChanged rescans when the adapter turns On. Without bleError the not-found title
        /// is shown with Retry. The error animation replaces the loader and success animations.
        /// </summary>
        private void SetErrorUI(bool bleError = false)
        {
            if (bleError)
            {
                switch (_bleService.State)
                {
                    case Plugin.BLE.Abstractions.Contracts.BluetoothState.Unauthorized:
                        TitleErrorText = AppResources.BleUnauthorizedTitle;
                        ContentErrorText = AppResources.BleUnauthorizedContent;
                        IsBtnAuthorizeBleVisible = true;
                        break;
                    case Plugin.BLE.Abstractions.Contracts.BluetoothState.Off:
                        TitleErrorText = AppResources.BleOffTitle;
                        ContentErrorText = AppResources.BleOffContent;
                        IsBtnAuthorizeBleVisible = false;

                        // show toast error
                        UserDialogs.Instance.ErrorToast(AppResources.BleOffTitle, TimeSpan.FromMilliseconds(Constants.durationToast));
                        break;
                }

                IsRetryButtonVisible = false;
            }
            else
            {
                TitleErrorText = AppResources.ErrorNotFoundDeviceTitle;
                ContentErrorText = string.Empty;
                IsRetryButtonVisible = true;
                IsBtnAuthorizeBleVisible = false;
            }

            IsScanning = false;
            IsConnecting = false;
            IsError = true;

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    _loaderAnimation.StopAnimation();
                    _successAnimation.StopAnimation();
                    _errorAnimation.PlayAnimation();
                }
                catch (Exception)
                {

                }
            });
        }

        /// <summary>
        /// Connected state: the success animation replaces the loader, and FinishCommand can now
        /// find a held device.
        /// </summary>
        private void SetConnectedUI()
        {
            TitleText = AppResources.DeviceConnectedTitle;
            ContentText = string.Empty;
            IsDeviceConnected = true;
            IsError = false;
            IsConnecting = false;
            IsScanning = false;
            IsBtnAuthorizeBleVisible = false;
            IsRetryButtonVisible = false;

            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    _errorAnimation.StopAnimation();
                    _loaderAnimation.StopAnimation();

                    _successAnimation.PlayAnimation();
                }
                catch (Exception)
                {

                }
            });
        }

        /// <summary>
        /// Detaches the handlers before stopping whichever scan or connection the view flags say is
        /// running.
        /// </summary>
        private void StopAllTasks()
        {
            ResetBLEEvents();
            StopBLEScanning();
            StopBLEConnecting();
        }

        /// <summary>
        /// Guarded by the IsScanning view flag, not the adapter's own state; once the view has left
        /// the scanning state, for example after OnDeviceDiscovered switched to connecting, this
        /// does nothing.
        /// </summary>
        private void StopBLEScanning()
        {
            if (IsScanning)
            {
                _bleService.StopScanning();
                IsScanning = false;
            }
        }

        /// <summary>
        /// Guarded by the IsConnecting view flag; after a connect finishes and SetConnectedUI or
        /// SetErrorUI clears it, this does nothing.
        /// </summary>
        private void StopBLEConnecting()
        {
            if (IsConnecting)
            {
                _bleService.StopConnecting();
                IsConnecting = false;
            }
        }

        private void ResetBLEEvents()
        {
            _bleService.Adapter.ScanTimeoutElapsed -= ScanTimeoutElapsed;
            _bleService.BluetoothLe.StateChanged -= OnStateChanged;
            _bleService.Adapter.DeviceDiscovered -= OnDeviceDiscovered;
            _bleService.Adapter.DeviceDisconnected -= OnDeviceDisconnected;
            _bleService.Adapter.DeviceConnectionLost -= OnDeviceConnectionLost;
        }

        /// <summary>
        /// Returns true without calling the service when the view is not in the connected state or
        /// the adapter is off; otherwise returns the service's disconnect result.
        /// </summary>
        public async Task<bool> DisconnectDevice(BLEDeviceModel bleDeviceModel)
        {
            if (IsDeviceConnected && _bleService.IsStateOn)
            {
                return await _bleService.DisconnectDevice(bleDeviceModel);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Looks up this user's record using the device name as serial number. A missing record is
        /// created from the connected model, paired and not backend-activated, and the in-memory
        /// model with the same GuidId gets its SKU and timestamps. An existing record is updated in
        /// place with its pending backend patch and delete flags cleared, and the in-memory model
        /// is matched by Uuid and skipped if absent. Both paths send "deviceSavedInDB" and return
        /// the record only when SaveDBDeviceModel returns 1; otherwise null.
        /// </summary>
        private DBDeviceModel SaveBLEDeviceInDB()
        {
            var deviceExist = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences), _currentDeviceConnected.Device.Name);
            if (deviceExist == null)
            {
                var dBDeviceModel = new DBDeviceModel()
                {
                    GuidId = _currentDeviceConnected.Device.Id,
                    LastSynced = DateTime.UtcNow,
                    UserID = int.Parse(Preferences.Get("userID", string.Empty)),
                    SerialNumber = _currentDeviceConnected.Device.Name,
                    Uuid = _currentDeviceConnected.Uuid,
                    ManufacturerName = _currentDeviceConnected.ManufacturerName,
                    FirmwareVersion = _currentDeviceConnected.FirmwareVersion,
                    HardwareVersion = _currentDeviceConnected.HardwareVersion,
                    SkuCode = _deviceSerialNumberExpected.Substring(_deviceSerialNumberExpected.Length - 2),
                    IsPaired = true,
                    LastUsed = DateTime.Now,
                    IsBackendActivated = false,
                    LastConsumptionEventsSynced = null,
                    ToBeDeletedFromBackend = false,
                    ToBePatchedFromBackend = false,
                };

                // IsFromBackend simply follows _bypassBarcodePage; RemoveAndDisconnectDevice and
                // the disconnect handlers keep such devices in the service list.
                if (_bypassBarcodePage)
                {
                    dBDeviceModel.IsFromBackend = true;
                }
                else
                {
                    dBDeviceModel.IsFromBackend = false;
                }

                if (App.Database.SaveDBDeviceModel(dBDeviceModel) == 1)
                {
                    var deviceBd = _bleService.BLEDeviceModels.FirstOrDefault(x => x.GuidId == _currentDeviceConnected.Device.Id);
                    deviceBd.SkuModel = App.Skus.Find(x => x.Code == dBDeviceModel.SkuCode);
                    deviceBd.LastSynced = DateTime.UtcNow;
                    deviceBd.LastUsed = DateTime.UtcNow;

                    MessagingCenter.Send(this, "deviceSavedInDB");
                    return dBDeviceModel;
                }
            }
            else
            {
                deviceExist.GuidId = _currentDeviceConnected.Device.Id;
                deviceExist.LastSynced = DateTime.UtcNow;
                deviceExist.LastUsed = DateTime.Now;
                deviceExist.IsPaired = true;
                deviceExist.SkuCode = _deviceSerialNumberExpected.Substring(_deviceSerialNumberExpected.Length - 2);
                deviceExist.ManufacturerName = _currentDeviceConnected.ManufacturerName;
                deviceExist.FirmwareVersion = _currentDeviceConnected.FirmwareVersion;
                deviceExist.HardwareVersion = _currentDeviceConnected.HardwareVersion;
                deviceExist.ToBePatchedFromBackend = false;
                deviceExist.ToBeDeletedFromBackend = false;

                if (_bypassBarcodePage)
                {
                    deviceExist.IsFromBackend = true;
                }
                else
                {
                    deviceExist.IsFromBackend = false;
                }

                if (App.Database.SaveDBDeviceModel(deviceExist) == 1)
                {
                    var deviceBd = _bleService.BLEDeviceModels.FirstOrDefault(x => x.Uuid == deviceExist.Uuid);
                    if (deviceBd != null)
                    {
                        deviceBd.IsPaired = true;
                        deviceBd.SkuModel = App.Skus.Find(x => x.Code == deviceExist.SkuCode);
                        deviceBd.LastSynced = DateTime.UtcNow;
                        deviceBd.LastUsed = DateTime.UtcNow;
                        deviceBd.IsPaired = true;
                    }

                    MessagingCenter.Send(this, "deviceSavedInDB");
                    return deviceExist;
                }
            }
            return null;
        }

        /// <summary>
        /// A timeout while a device is held is ignored; otherwise the not-found error with Retry is
        /// shown.
        /// </summary>
        private void ScanTimeoutElapsed(object sender, EventArgs e)
        {
            if (_currentDeviceConnected == null)
            {
                SetErrorUI();
            }
        }

        /// <summary>
        /// Off and Unauthorized show the Bluetooth error; On restarts scanning; any other state
        /// changes nothing.
        /// </summary>
        private void OnStateChanged(object sender, BluetoothStateChangedArgs args)
        {
            if (args.NewState == Plugin.BLE.Abstractions.Contracts.BluetoothState.Off || args.NewState == Plugin.BLE.Abstractions.Contracts.BluetoothState.Unauthorized)
            {
                SetErrorUI(true);
                return;
            }
            else if (args.NewState == Plugin.BLE.Abstractions.Contracts.BluetoothState.On)
            {
                SetScanningUIAsync();
            }
        }

        /// <summary>
        /// The advertised name is compared with the expected serial minus its last three
        /// characters, e.g. "X1-07" expects a device named "X1". Scanning stops on the first match,
        /// before the database check decides whether to connect.
        /// </summary>
        private async void OnDeviceDiscovered(object sender, DeviceEventArgs args)
        {
            var serial_code = _deviceSerialNumberExpected.Substring(0, _deviceSerialNumberExpected.Length - 3);
            if (args.Device.Name == serial_code)
            {
                _bleService.StopScanning();
                
                var deviceExist = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences), args.Device.Name);
                // Connect only when this user has no stored record and nothing is connected yet,
                // or when a stored record exists but is not paired. A device already stored and
                // paired is not connected, and the search ends in the error state.
                if (((deviceExist == null && _currentDeviceConnected == null)) ||
                    (deviceExist != null && !deviceExist.IsPaired))
                {
                    SetConnectingUI();

                    // Reuses the service's model with this serial and points it at the newly
                    // discovered device, or adds one to the service and picks it by device Id.
                    var bleDeviceModel = _bleService.BLEDeviceModels.FirstOrDefault(d => d.SerialNumber == args.Device.Name);
                    if (bleDeviceModel != null)
                    {
                        bleDeviceModel.Device = args.Device;
                    }
                    else
                    {
                        var addOrUpdateDevice = _bleService.AddOrUpdateDevice(args.Device);
                        bleDeviceModel = addOrUpdateDevice.FirstOrDefault(d => d.GuidId == args.Device.Id);
                    }

                    // The held device is set only after a successful connect; a failed connect
                    // shows the not-found error with Retry.
                    if (!await _bleService.ConnectDeviceAsync(bleDeviceModel))
                    {
                        SetErrorUI();
                    }   
                    else
                    {
                        SetConnectedUI();
                        _currentDeviceConnected = bleDeviceModel;
                    }
                }
                else if (deviceExist != null)
                {
                    SetErrorUI();
                }
            }
        }

        /// <summary>
        /// Only a disconnect of the held device with the expected name counts: it leaves the
        /// service list unless its record is IsFromBackend, and the held device is cleared so
        /// FinishCommand takes its error branch. The view flags are left unchanged.
        /// </summary>
        private async void OnDeviceDisconnected(object sender, DeviceEventArgs args)
        {
            var serial_code = _deviceSerialNumberExpected.Substring(0, _deviceSerialNumberExpected.Length - 3);
            if (args.Device.Name == serial_code)
            {
                if (_currentDeviceConnected == null)
                {
                    return;
                }

                if (_currentDeviceConnected.Device.Id == args.Device.Id)
                {
                    var dBDeviceModel = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences), _currentDeviceConnected.Device.Name);
                    if (dBDeviceModel != null)
                    {
                        if (!dBDeviceModel.IsFromBackend)
                        {
                            await _bleService.RemoveDeviceModelAsync(_currentDeviceConnected);
                        }
                    }
                    else
                    {
                        await _bleService.RemoveDeviceModelAsync(_currentDeviceConnected);
                    }

                    _currentDeviceConnected = null;
                }
            }
        }

        /// <summary>
        /// A lost connection is handled exactly like a disconnect: same name and Id checks, same
        /// list removal rule, and the held device is cleared.
        /// </summary>
        private async void OnDeviceConnectionLost(object sender, DeviceErrorEventArgs args)
        {
            var serial_code = _deviceSerialNumberExpected.Substring(0, _deviceSerialNumberExpected.Length - 3);
            if (args.Device.Name == serial_code)
            {
                if (_currentDeviceConnected == null)
                {
                    return;
                }

                if (_currentDeviceConnected.Device.Id == args.Device.Id)
                {
                    var dBDeviceModel = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences), _currentDeviceConnected.Device.Name);
                    if (dBDeviceModel != null)
                    {
                        if (!dBDeviceModel.IsFromBackend)
                        {
                            await _bleService.RemoveDeviceModelAsync(_currentDeviceConnected);
                        }
                    }
                    else
                    {
                        await _bleService.RemoveDeviceModelAsync(_currentDeviceConnected);
                    }

                    _currentDeviceConnected = null;
                }
            }
        }
    }
}
