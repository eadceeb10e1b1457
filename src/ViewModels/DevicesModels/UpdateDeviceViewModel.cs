/*
 * Runs a Nordic DFU firmware update for one BLEDeviceModel, showing progress and holding back
 * navigation while it runs. The install command checks the link and battery, then StartUpdateAsync
 * looks the device up through the Plugin.BluetoothLE adapter by its GuidId and wires the static
 * DFUEvents callbacks. It verifies the downloaded firmware zip against the back end's MD5 and
 * extracts the firmware and init packets into memory before starting the transfer. Success and
 * every failure path end with a message and a pop to the navigation root. On Android the transfer
 * starts only once location permission is granted.
 */
using Acr.UserDialogs;
using Quavefen.Models;
using Quavefen.Resources;
using Quavefen.Services;
using Plugin.BluetoothLE;
using Plugin.LocalNotification;
using Plugin.XamarinNordicDFU;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Quavefen.Helpers;
using Xamarin.Essentials;

namespace Quavefen.ViewModels.DevicesModels
{
    public class UpdateDeviceViewModel : BaseViewModel
    {
        private Xamarin.Forms.INavigation _navigation;
        
        private BLEDeviceModel bLEDeviceModel;
        public BLEDeviceModel BLEDeviceModel
        {
            get => bLEDeviceModel;
            set
            {
                if (object.Equals(bLEDeviceModel, value))
                    return;
                bLEDeviceModel = value;
                OnPropertyChanged(nameof(BLEDeviceModel));
            }
        }

        /// <summary>
        /// Becomes true when the transfer is about to start; the back command then shows an alert
        /// instead of leaving. Here it is reset only when Android location permission is refused.
        /// </summary>
        private bool isUpdating;
        public bool IsUpdating
        {
            get => isUpdating;
            set
            {
                if (isUpdating == value)
                    return;
                isUpdating = value;
                OnPropertyChanged(nameof(IsUpdating));
            }
        }
        /// <summary>
        /// Fed by the DFU progress callback; equal values raise no change.
        /// </summary>
        private float updateProgress;
        public float UpdateProgress
        {
            get => updateProgress;
            set
            {
                if (updateProgress == value)
                    return;
                updateProgress = value;
                OnPropertyChanged(nameof(UpdateProgress));
            }
        }

        #region Commands

        private ICommand backBtnCommand;
        public ICommand BackBtnCommand
        {
            get => backBtnCommand;
            set
            {
                if (object.Equals(backBtnCommand, value))
                    return;
                backBtnCommand = value;
                OnPropertyChanged(nameof(BackBtnCommand));
            }
        }
        private ICommand installUpdateCommand;
        public ICommand InstallUpdateCommand
        {
            get => installUpdateCommand;
            set
            {
                if (object.Equals(installUpdateCommand, value))
                    return;
                installUpdateCommand = value;
                OnPropertyChanged(nameof(InstallUpdateCommand));
            }
        }

        #endregion

        public UpdateDeviceViewModel(Xamarin.Forms.INavigation navigation, BLEDeviceModel bleDeviceModel)
        {
            _navigation = navigation;
            BLEDeviceModel = bleDeviceModel;
            InitBackBtnCommand();
            InitInstallUpdateCommand();
        }

        private void InitBackBtnCommand()
        {
            BackBtnCommand = new Xamarin.Forms.Command(async () =>
            {
                // While IsUpdating is true the alert replaces navigation, so the page stays on
                // screen.
                if (IsUpdating)
                    await UserDialogs.Instance.AlertAsync(message: AppResources.UpdatingDeviceContent , title: AppResources.UpdatingDeviceTitle);
                else
                    await _navigation.PopAsync();
            });
        }

        private void InitInstallUpdateCommand()
        {
            InstallUpdateCommand = new Xamarin.Forms.Command(async () =>
            {
                if (!BLEDeviceModel.IsConnected)
                {
                    await UserDialogs.Instance.AlertAsync(message: AppResources.DeviceNotConnectedAlertMessage
                        , title: AppResources.UpdateErrorTitleAlert);
                    return;
                }

                // The settings page applies the same gate; it is repeated here on the current
                // value: 49 is refused, 50 passes.
                if (BLEDeviceModel.BatteryLevel < 50)
                {
                    await UserDialogs.Instance.AlertAsync(message: AppResources.UpdateDeviceLowBatteryAlertMessage
                        , title: AppResources.UpdateErrorTitleAlert);
                    return;
                }

                await StartUpdateAsync();
            });
        }

        private async Task StartUpdateAsync()
        {
                // This first lookup is awaited and its result is not kept; the subscription below
                // asks for the same device again after a 500 ms pause.
                await CrossBleAdapter.Current.GetKnownDevice(BLEDeviceModel.GuidId);

                await Task.Delay(500);

                // The rest of the flow runs inside this subscription callback, so StartUpdateAsync
                // can complete before the update has started or finished.
                CrossBleAdapter.Current
                    .GetKnownDevice(BLEDeviceModel.GuidId)
                    .Subscribe(async deviceResult =>
                    {
                        // A device the adapter cannot find ends the flow with an error alert and a
                        // pop to root.
                        if (deviceResult == null)
                        {
                            await UserDialogs.Instance.AlertAsync(message: AppResources.UpdateErrorContent,
                                title: AppResources.AlertErrorTitle);
                            await _navigation.PopToRootAsync();
                            return;
                        }
	
                        #region Dfu Events
                        // DFUEvents callbacks are static assignments, so each run replaces the
                        // handlers set by any earlier one.
                        var dfu = new DFU(true);
                        DFUEvents.OnFimwareProgressChanged = (progress, elapsed) =>
                        {
                            UpdateProgress = progress;
                        };
                        DFUEvents.OnSuccess = async (elapsed) =>
                        {
                            // The model marked up to date is the one in the shared BLEService list
                            // whose SerialNumber equals the DFU device's name.
                            var deviceModel = BLEService.GetInstance().BLEDeviceModels
                                .Where(x => x.SerialNumber == deviceResult.Name).FirstOrDefault();
                            deviceModel.IsFirmwareUpdateAvailable = false;
                            // In the foreground the result is an alert; otherwise a local
                            // notification is shown, and a failure to show it is only written to
                            // the console.
                            if (App.IsInForeground)
                                await UserDialogs.Instance.AlertAsync(message: AppResources.UpdateSuccessContent,
                                    title: AppResources.UpdateSuccessTitle);
                            else
                            {
                                var notification = new NotificationRequest
                                {
                                    Title = AppResources.UpdateSuccessTitle,
                                    Description = AppResources.UpdateSuccessContent,
                                    CategoryType = NotificationCategoryType.Alarm,
                                    iOS =
                                    {
                                        HideForegroundAlert = false,
                                        PlayForegroundSound = true,
                                    },
                                };
                                try
                                {
                                    await NotificationCenter.Current.Show(notification);
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine(e);
                                }
                            }
                            await _navigation.PopToRootAsync();
                        };
                        DFUEvents.OnError = async (error) =>
                        {
                            await UserDialogs.Instance.AlertAsync(message: error, title: AppResources.AlertErrorTitle);
                            await _navigation.PopToRootAsync();
                        };
                        DFUEvents.OnResponseError = async (error) =>
                        {
                            await UserDialogs.Instance.AlertAsync(message: error.ToString(), title: AppResources.AlertErrorTitle);
                            await _navigation.PopToRootAsync();
                        };
                        DFUEvents.OnExtendedError = async (error) =>
                        {
                            await UserDialogs.Instance.AlertAsync(message: error.ToString(), title: AppResources.AlertErrorTitle);
                            await _navigation.PopToRootAsync();
                        };

						#endregion

						// The zip sits under LocalApplicationData in a folder named after the
						// offered version, used as received: for version X the path is
						// <LocalApplicationData>/X/X.zip.
						string fileName = Path.Combine(
							Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
							, BLEDeviceModel.FirmwareVersionDeviceResponse.Version + "/"
							+ BLEDeviceModel.FirmwareVersionDeviceResponse.Version + ".zip");

						
						// A file whose MD5 differs from the back end's value is deleted, and the
						// flow ends with an error alert.
						if (UtilHelper.CalculateMD5(fileName) != BLEDeviceModel.FirmwareVersionDeviceResponse.MD5)
						{
							await UserDialogs.Instance.AlertAsync(message: AppResources.UpdateErrorContent,
								title: AppResources.AlertErrorTitle);
							File.Delete(fileName);
							await _navigation.PopToRootAsync();
							return;
						}
						
						// Get zip file
						var zipStream = File.OpenRead(fileName);

						// Both packets are copied whole into memory. Disposing the archive at the
						// end of the using block also closes the file stream opened above.
						Stream firmwarePacket = new MemoryStream();
						Stream initPacket = new MemoryStream();
						// Open zip archive from file stream
						using (var firmwarefile = new ZipArchive(zipStream))
						{
							// Entries are matched by file name alone, whatever folder they sit in;
							// an entry matching neither constant is skipped.
							foreach (var entry in firmwarefile.Entries)
							{
								if (entry.Name == Constants.firmwarePacketFilename)
									entry.Open().CopyTo(firmwarePacket);
								if (entry.Name == Constants.initPacketFilename)
									entry.Open().CopyTo(initPacket);
							}
						}

						// Start update
						if (firmwarePacket.Length == 0 || initPacket.Length == 0)
						{
							// A missing or empty packet of either kind ends the flow before any
							// transfer begins.
							await UserDialogs.Instance.AlertAsync(message: AppResources.UpdateErrorContent,
								title: AppResources.AlertErrorTitle);
							await _navigation.PopToRootAsync();
						}
						else
						{
							// Set before the permission check, so the back button is held from
							// here on unless permission is refused below.
							IsUpdating = true;
							if (DeviceInfo.Platform == DevicePlatform.Android)
							{
								// On Android the DFU start depends on location-when-in-use
								// permission; other platforms start directly with the same packets
								// and name.
								var locationAccessStatus = await CheckAndRequestLocationPermission();
								if (locationAccessStatus == PermissionStatus.Granted)
									await dfu.Start(deviceResult,
									firmwarePacket,
									initPacket,
									"DfuTarg");
								else
								{
									await UserDialogs.Instance.AlertAsync(message: AppResources.LocationPermissionDenied, title: AppResources.AlertErrorTitle);
									// This refusal is the one path that clears IsUpdating, leaving
									// the user on the page to go back or try again.
									IsUpdating = false;
								}
							}
							else
								await dfu.Start(deviceResult,
									firmwarePacket,
									initPacket,
									"DfuTarg");
						}
                    });
            
        }

        public async Task<PermissionStatus> CheckAndRequestLocationPermission()
        {
            // A granted permission returns at once, without prompting.
            var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
            if (status == PermissionStatus.Granted)
                return status;
            // A denied permission on iOS is returned as it is, without asking again.
            if (status == PermissionStatus.Denied && DeviceInfo.Platform == DevicePlatform.iOS)
                // On iOS once a permission has been denied it may not be requested again from the application
                return status;
            Xamarin.Essentials.Permissions.ShouldShowRationale<Xamarin.Essentials.Permissions.LocationWhenInUse>();
            // Every other state, including a denial on Android, leads to a system request, and its
            // answer is returned to the caller.
            status = await Xamarin.Essentials.Permissions.RequestAsync<Xamarin.Essentials.Permissions.LocationWhenInUse>();
            return status;
        }
    }
}
