/*
 * Backs the device list page by mirroring BLEService.BLEDeviceModels into an ObservableCollection
 * of wrapper view models, each given a padding based on its index. The list is rebuilt in place
 * when a device is deleted or saved, or when the service reports a change. For that last message,
 * the rebuild is moved onto the main thread. Commands handle pull-to-refresh, which reconnects
 * paired devices, as well as opening the barcode scanner modally, opening the flyout menu and
 * pushing a details page for a tapped device. Logout removes all four message subscriptions.
 */
using Acr.UserDialogs;
using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.Pages.ConnectDevicePages;
using Quavefen.Pages.DevicesPages;
using Quavefen.Resources;
using Quavefen.Services;
using Quavefen.ViewModels.ScanDeviceModels;
using Quavefen.ViewModels.SettingsModels;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace Quavefen.ViewModels.DevicesModels
{
    public class DevicesViewModel : BaseViewModel
    {
        #region -- Private helpers --
        private readonly BLEService _bleService;
        private INavigation _navigation;
        #endregion

        #region -- Public properties --
        /// <summary>
        /// Read by the CanExecute of AddDeviceCommand. It is cleared before the modal push and set
        /// back once the awaited push returns, so a second tap during the push is refused.
        /// </summary>
        private Boolean _isBtnAddDeviceEnabled = true;

        /// <summary>
        /// The collection is cleared and refilled in place rather than replaced, so the instance
        /// bound to the view stays the same across rebuilds.
        /// </summary>
        private ObservableCollection<BLEDeviceCollectionViewModel> bleDeviceCollectionViewModels = new ObservableCollection<BLEDeviceCollectionViewModel>();
        public ObservableCollection<BLEDeviceCollectionViewModel> BleDeviceCollectionViewModels
        {
            get => bleDeviceCollectionViewModels;
            set
            {
                if (Equals(BleDeviceCollectionViewModels, value))
                    return;
                bleDeviceCollectionViewModels = value;
                OnPropertyChanged();
            }
        }

        private Boolean isRefreshing;
        public Boolean IsRefreshing
        {
            get => isRefreshing;
            set
            {
                if (isRefreshing == value)
                    return;
                isRefreshing = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true and is set false exactly when a rebuild finds the service's device list
        /// empty.
        /// </summary>
        private Boolean isOneDeviceInDB = true;
        public Boolean IsOneDeviceInDB
        {
            get => isOneDeviceInDB;
            set
            {
                if (isOneDeviceInDB == value)
                    return;
                isOneDeviceInDB = value;
                OnPropertyChanged();
            }
        }

        public ICommand RefreshCommand
        {
            get => refreshCommand;
            set
            {
                if (Equals(refreshCommand, value))
                    return;
                refreshCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand AddDeviceCommand
        {
            get => addDeviceCommand;
            set
            {
                if (Equals(addDeviceCommand, value))
                    return;
                addDeviceCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand MenuBtnCommand
        {
            get => menuBtnCommand;
            set
            {
                if (Equals(menuBtnCommand, value))
                    return;
                menuBtnCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand DeviceSelectedCommand
        {
            get => deviceSelectedCommand;
            set
            {
                if (Equals(deviceSelectedCommand, value))
                    return;
                deviceSelectedCommand = value;
                OnPropertyChanged();
            }
        }
        #endregion

        #region -- Constructor --
        public DevicesViewModel(INavigation navigation)
        {
            _navigation = navigation;
            // The service is a shared instance, so the BLEDeviceModels read here is the same list
            // that other view models and the service itself change.
            _bleService = BLEService.GetInstance();
            InitRefreshCommand();
            InitAddDeviceCommand();
            InitMenuBtnCommand();
            InitDeviceSelectedCommand();
            MessagingCenter.Subscribe<SettingsDeviceViewModel>(this, "deviceDeleted", async sender =>
            {
                // Unlike the "devicesListUpdated" handler, this rebuild is not marshalled and runs
                // on the sender's thread.
                InitBleDeviceCollectionViewModels();
            });
            MessagingCenter.Subscribe<ScanDeviceViewModel>(this, "deviceSavedInDB", sender =>
            {
                InitBleDeviceCollectionViewModels();
            });
            // BLEService sends this when it adds, finds or drops devices, from any thread.
            MessagingCenter.Subscribe<BLEService>(this, "devicesListUpdated", sender =>
            {
                Device.BeginInvokeOnMainThread(InitBleDeviceCollectionViewModels);
            });
            // On logout every subscription is removed.
            MessagingCenter.Subscribe<SettingsViewModel>(this, "logoutClicked", sender =>
            {
                UnsubscribeMessagingCenter();
            });
            // Fills the list once at construction so it is populated before any message arrives.
            InitBleDeviceCollectionViewModels();
        }

        #endregion

        #region -- Public Methods --

        /// <summary>
        /// Each Unsubscribe must use the same sender type and message name as its Subscribe in the
        /// constructor, or that subscription stays active.
        /// </summary>
        private void UnsubscribeMessagingCenter()
        {
            MessagingCenter.Unsubscribe<SettingsDeviceViewModel>(this, "deviceDeleted");
            MessagingCenter.Unsubscribe<ScanDeviceViewModel>(this, "deviceSavedInDB");
            MessagingCenter.Unsubscribe<BLEService>(this, "devicesListUpdated");
            MessagingCenter.Unsubscribe<SettingsViewModel>(this, "logoutClicked");
        }

        private void InitRefreshCommand()
        {
            RefreshCommand = new Command(() =>
            {
                IsRefreshing = true;
                RefreshDataAsync();
                IsRefreshing = false;
            });
        }

        private void InitMenuBtnCommand()
        {
            // Assigning false first means the second assignment always changes the value, so the
            // flyout opens even if IsPresented was left true.
            MenuBtnCommand = new Command(() =>
            {
                (Application.Current.MainPage as FlyoutPage).IsPresented = false;
                (Application.Current.MainPage as FlyoutPage).IsPresented = true;
            });
        }

        private void InitDeviceSelectedCommand()
        {
            // The tapped BLEDeviceModel arrives as the command parameter and is passed to the
            // details page, which is pushed with animation.
            DeviceSelectedCommand = new Command<BLEDeviceModel>(async (BLEDeviceModel bleDeviceModel) =>
            {
                await _navigation.PushAsync(new DetailsDevicePage(bleDeviceModel), true);
            });
        }

        private async void RefreshDataAsync()
        {
            // With Bluetooth off, a toast is shown and no device is touched.
            if (!_bleService.IsStateOn)
            {
                UserDialogs.Instance.ErrorToast(AppResources.BleOffTitle, TimeSpan.FromMilliseconds(Constants.durationToast));
                return;
            }

            foreach (var bleDeviceModel in _bleService.BLEDeviceModels)
            {
                // Only paired devices that are neither connected nor connecting are tried.
                // IsStateOn is checked again for each device, so turning Bluetooth off mid-loop
                // stops further attempts.
                if (!bleDeviceModel.IsConnected && _bleService.IsStateOn && !bleDeviceModel.IsConnecting && bleDeviceModel.IsPaired)
                {
                    // IsConnecting is set before the await, so a second refresh that starts during
                    // this connection attempt skips the device.
                    bleDeviceModel.IsConnecting = true;
                    bool isConnected = await _bleService.ConnectToKnownDeviceAsync(bleDeviceModel.GuidId, Constants.timeoutConnectingBLE);
                    if (isConnected)
                    {
                        // Data is read only after a successful connection; a failed or timed-out
                        // attempt leaves the device unread.
                        await bleDeviceModel.ReadData();
                    }
                }
            }
        }

        public void InitBleDeviceCollectionViewModels()
        {
            // Clearing first keeps repeated calls from adding duplicates.
            BleDeviceCollectionViewModels.Clear();

            // With no devices, the collection stays empty and IsOneDeviceInDB becomes false before
            // returning.
            if (_bleService.BLEDeviceModels.Count == 0)
            {
                IsOneDeviceInDB = false;
                return;
            }
            else
            {
                IsOneDeviceInDB = true;
            }

            foreach (BLEDeviceModel bleDeviceModel in _bleService.BLEDeviceModels)
            {
                BLEDeviceCollectionViewModel bleDeviceCollectionViewModel = new BLEDeviceCollectionViewModel()
                {
                    BLEDeviceModel = bleDeviceModel
                };
                BleDeviceCollectionViewModels.Add(bleDeviceCollectionViewModel);
            }

            // Even indexes get 25 on the left and 12.5 on the right, and odd indexes get the
            // reverse. Indexes 0 and 1 get a top of 25 and later ones 12.5, while the bottom is
            // always 12.5. For example, i=0 gives (25,25,12.5,12.5) and i=3 gives
            // (12.5,12.5,25,12.5), so neighbouring items add up to a 25 gap, matching the outer
            // edges.
            for (int i = 0; i < BleDeviceCollectionViewModels.Count; i++)
            {
                if (i % 2 == 0)
                {
                    if (i == 0 || i == 1)
                    {
                        BleDeviceCollectionViewModels[i].Padding = new Thickness(25, 25, 12.5, 12.5);
                    }
                    else BleDeviceCollectionViewModels[i].Padding = new Thickness(25, 12.5, 12.5, 12.5);
                }
                else
                {
                    if (i == 0 || i == 1)
                    {
                        BleDeviceCollectionViewModels[i].Padding = new Thickness(12.5, 25, 25, 12.5);
                    }
                    else BleDeviceCollectionViewModels[i].Padding = new Thickness(12.5, 12.5, 25, 12.5);
                }
            }
        }

        private void InitAddDeviceCommand()
        {
            AddDeviceCommand = new Command(async () =>
            {
                // The flag is cleared and CanExecute refreshed before the await, so the button is
                // disabled while the modal push is in progress.
                _isBtnAddDeviceEnabled = false;
                RefreshCanExecutes();
                await _navigation.PushModalAsync(new NavigationPage(new BarcodePage()));
                _isBtnAddDeviceEnabled = true;
                RefreshCanExecutes();
            }, () => _isBtnAddDeviceEnabled == true);
        }

        private void RefreshCanExecutes()
        {
            // ChangeCanExecute makes bound controls query CanExecute again. It is posted to the
            // main thread because it updates UI state.
            Device.BeginInvokeOnMainThread(() => (AddDeviceCommand as Command).ChangeCanExecute());
        }
        #endregion

        #region -- Private helpers --
        private ICommand refreshCommand;
        private ICommand addDeviceCommand;
        private ICommand menuBtnCommand;
        private ICommand deviceSelectedCommand;
        #endregion
    }
}
