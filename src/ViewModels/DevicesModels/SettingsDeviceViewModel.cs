/*
 * Backs the device settings page with three commands over one BLEDeviceModel: going back, deleting
 * the device and opening the firmware update page. Deleting first asks for confirmation. It then
 * flags the user's stored device row for removal on the back end and drops the model from the
 * shared BLEService list. A connected device also has its puff notifications stopped and its link
 * closed. Finally the view model broadcasts "deviceDeleted" and pops the page. The update command
 * opens the update page only when the device is connected and reports at least 50 percent battery,
 * and that page checks both again before installing.
 */
using Quavefen.Models;
using Quavefen.Pages.DevicesPages;
using Quavefen.Resources;
using Quavefen.Services;
using System.Linq;
using System.Windows.Input;
using Acr.UserDialogs;

namespace Quavefen.ViewModels.DevicesModels
{
    public class SettingsDeviceViewModel : BaseViewModel
    {
        private Xamarin.Forms.INavigation _navigation;
        /// <summary>
        /// The shared BLEService instance, taken once in the constructor; removal from its device
        /// list and disconnection both go through it.
        /// </summary>
        private readonly BLEService _bleService;
        public ICustomerDeviceService CustomerDeviceService => Xamarin.Forms.DependencyService.Get<ICustomerDeviceService>();
        /// <summary>
        /// Read again on each access; the delete command parses it with int.Parse, so an empty or
        /// non-numeric stored value throws there.
        /// </summary>
        private string _userIDPreferences => Xamarin.Essentials.Preferences.Get("userID", string.Empty);
        private BLEDeviceModel bLEDeviceModel;
        public BLEDeviceModel BLEDeviceModel
        {
            get => bLEDeviceModel;
            set
            {
                // A change is raised only when the new value differs from the current one; the
                // command setters below follow the same pattern.
                if (object.Equals(bLEDeviceModel, value))
                    return;
                bLEDeviceModel = value;
                OnPropertyChanged(nameof(BLEDeviceModel));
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

        private ICommand deleteDeviceCommand;
        public ICommand DeleteDeviceCommand
        {
            get => deleteDeviceCommand;
            set
            {
                if (object.Equals(deleteDeviceCommand, value))
                    return;
                deleteDeviceCommand = value;
                OnPropertyChanged(nameof(DeleteDeviceCommand));
            }
        }

        private ICommand updateDeviceCommand;
        public ICommand UpdateDeviceCommand
        {
            get => updateDeviceCommand;
            set
            {
                if (object.Equals(updateDeviceCommand, value))
                    return;
                updateDeviceCommand = value;
                OnPropertyChanged(nameof(UpdateDeviceCommand));
            }
        }
        #endregion
        public SettingsDeviceViewModel(Xamarin.Forms.INavigation navigation, Quavefen.Models.BLEDeviceModel bleDeviceModel)
        {
            _navigation = navigation;
            _bleService = BLEService.GetInstance();
            BLEDeviceModel = bleDeviceModel;
            InitBackBtnCommand();
            InitDeleteDeviceCommand();
            InitUpdateDeviceCommand();
        }

        private void InitBackBtnCommand()
        {
            BackBtnCommand = new Xamarin.Forms.Command(async() =>
            {
                await _navigation.PopAsync();
            });
        }

        private void InitDeleteDeviceCommand()
        {
            DeleteDeviceCommand = new Xamarin.Forms.Command(async () =>
            {
                var confirmConfig = new ConfirmConfig()
                {
                    Message = AppResources.AlertDelete,
                    Title = AppResources.AlertDeleteTitle,
                    OkText = AppResources.AlertDeleteTrue,
                    CancelText = AppResources.AlertDeleteFalse,
                };
                var result = await UserDialogs.Instance.ConfirmAsync(confirmConfig);
                if (result)
                {
                    // The stored row is looked up by the current user and the model's serial
                    // number; when none exists, nothing further happens and the page stays open.
                    var deviceModel = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences),BLEDeviceModel.SerialNumber);
                    if (deviceModel != null)
                    {
                        // The row is saved with the deletion flag set rather than removed from the
                        // local database.
                        deviceModel.ToBeDeletedFromBackend = true;
                        App.Database.SaveDBDeviceModel(deviceModel);

                        // The entry in the shared list is matched by serial number, so it can be a
                        // different instance from BLEDeviceModel.
                        var deviceToDelete = _bleService.BLEDeviceModels.FirstOrDefault(d => d.SerialNumber == deviceModel.SerialNumber);
                        await _bleService.RemoveDeviceModelAsync(deviceToDelete);


                        // Only a connected device has its puff-event updates stopped and its link
                        // closed; a disconnected one is only taken out of the list.
                        if (BLEDeviceModel.IsConnected)
                        {
                            await BLEDeviceModel.UnsubBLEEvents();
                            await _bleService.DisconnectDevice(BLEDeviceModel);
                        }
                        // Sent with this view model as sender, before the page is popped.
                        Xamarin.Forms.MessagingCenter.Send(this, "deviceDeleted");
                        await _navigation.PopAsync();
                    }
                }
            });
        }

        private void InitUpdateDeviceCommand()
        {
            UpdateDeviceCommand = new Xamarin.Forms.Command(async () =>
            {
                if (!BLEDeviceModel.IsConnected)
                {
                    await UserDialogs.Instance.AlertAsync(message: AppResources.DeviceNotConnectedAlertMessage, title: AppResources.UpdateErrorTitleAlert);
                    return;
                }

                // The battery level is in percent: 49 shows the low-battery alert, while 50 and
                // above continue to the update page.
                if (BLEDeviceModel.BatteryLevel < 50)
                {
                    await UserDialogs.Instance.AlertAsync(message: AppResources.UpdateDeviceLowBatteryAlertMessage, title: AppResources.UpdateErrorTitleAlert);
                    return;
                }

                await _navigation.PushAsync(new UpdateDevicePage(BLEDeviceModel));
            });
        }
    }
}
