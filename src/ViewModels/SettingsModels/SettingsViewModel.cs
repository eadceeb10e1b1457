/*
 * Backs the settings screen. It fills a bindable list of four numbered items and maps a selected
 * item's Index to an action: either opening the app's system settings or pushing a web view page
 * with that item's title and a fixed URL. After confirmation, the logout command broadcasts a
 * logoutClicked message and tears down the shared BLEService by unsubscribing, clearing and
 * disconnecting devices, and disposing the instance. It then clears all preferences and makes a
 * login page the new root. The menu command reopens the flyout of the application's main page.
 */
using Acr.UserDialogs;
using Quavefen.Models;
using Quavefen.Pages;
using Quavefen.Pages.LoginPages;
using Quavefen.Pages.SettingsPages;
using Quavefen.Resources;
using Quavefen.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.ViewModels.SettingsModels
{
    public class SettingsViewModel : BaseViewModel
    {
        private INavigation _navigation;
        /// <summary>
        /// Initialized empty so InitSettingsItems can append to it from the constructor.
        /// </summary>
        private ObservableCollection<SettingsItemModel> _settingsItems = new ObservableCollection<SettingsItemModel>();
        public ObservableCollection<SettingsItemModel> SettingsItems
        {
            get => _settingsItems;
            set
            {
                if (Equals(SettingsItems, value))
                    return;

                _settingsItems = value;
                OnPropertyChanged();
            }
        }

        public ICommand SettingsItemSelectedCommand
        {
            get => _settingsItemSelectedCommand;
            set
            {
                if (Equals(_settingsItemSelectedCommand, value))
                    return;

                _settingsItemSelectedCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand LogoutCommand
        {
            get => _logoutCommand;
            set
            {
                if (Equals(_logoutCommand, value))
                    return;

                _logoutCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand MenuBtnCommand
        {
            get => _menuBtnCommand;
            set
            {
                if (Equals(_menuBtnCommand, value))
                    return;

                _menuBtnCommand = value;
                OnPropertyChanged();
            }
        }


        private readonly BLEService _bleService;
        private ICommand _settingsItemSelectedCommand;
        private ICommand _logoutCommand;
        private ICommand _menuBtnCommand;
        public SettingsViewModel(INavigation navigation)
        {
            _navigation = navigation;
            // Holds the shared BLEService instance used by the logout teardown.
            _bleService = BLEService.GetInstance();
            InitSettingsItemSelectedCommand();
            InitLogoutCommand();
            InitMenuBtnCommand();
            InitSettingsItems();
        }

        /// <summary>
        /// This appends rather than replaces: calling it again would add a second item for each
        /// Index, and the Single lookups in LaunchActionForItemSelected would then throw. Index
        /// values 1 to 4 are the keys the selection switch handles.
        /// </summary>
        public void InitSettingsItems()
        {
            SettingsItems.Add(new SettingsItemModel() { Title = AppResources.SettingsItemModel1, Index = 1 });
            SettingsItems.Add(new SettingsItemModel() { Title = AppResources.SettingsItemModel2, Index = 2 });
            SettingsItems.Add(new SettingsItemModel() { Title = AppResources.SettingsItemModel3, Index = 3 });
            SettingsItems.Add(new SettingsItemModel() { Title = AppResources.SettingsItemModel4, Index = 4 });
        }
        private void InitSettingsItemSelectedCommand()
        {
            SettingsItemSelectedCommand = new Command(
                execute: (index) =>
                {
                    // The command parameter must be a boxed int, such as an item's Index; any
                    // other type makes this unboxing cast throw.
                    LaunchActionForItemSelected((int)index);
                });
        }

        private void InitLogoutCommand()
        {
            LogoutCommand = new Command(
                execute: async () =>
                {
                    // The dialog has a null title; only a true answer proceeds, and cancelling
                    // leaves everything unchanged.
                    bool answer = await UserDialogs.Instance.ConfirmAsync(AppResources.AlertLogout, null, AppResources.AlertLogoutTrue, AppResources.AlertLogoutFalse);

                    if (answer)
                    {
                        // Subscribers receive logoutClicked before any BLE teardown starts.
                        MessagingCenter.Send<SettingsViewModel>(this, "logoutClicked");
                        _bleService.UnsubscribeAllEvents();

                        //Disconnect all devices connected
                        List<BLEDeviceModel> device_connected = new List<BLEDeviceModel>();
                        // Connected devices are copied out first because ClearDevicesList empties
                        // BLEDeviceModels; the copy keeps them reachable for the disconnect loop
                        // below.
                        if (_bleService.BLEDeviceModels.Count != 0)
                        {
                            foreach (var device in _bleService.BLEDeviceModels)
                            {
                                if (device.IsConnected)
                                    device_connected.Add(device);
                            }

                        }
                        _bleService.ClearDevicesList();

                        foreach (var device_to_disconnect in device_connected)
                        {
                            // Disconnects run one after another, each awaited, before the instance
                            // is disposed.
                            await _bleService.DisconnectDevice(device_to_disconnect);
                        }

                        _bleService.DisposeCurrentInstance();
                        // Removes every key stored through Xamarin.Essentials Preferences, not
                        // only login data.
                        Preferences.Clear();

                        // Replacing MainPage drops the whole current navigation; the new root
                        // wraps LoginPage in a NavigationPage so it can push further pages.
                        Application.Current.MainPage = new NavigationPage(new LoginPage());
                    }
                }
            );
        }

        private void InitMenuBtnCommand()
        {
            // This requires the main page to be a FlyoutPage. Setting IsPresented to false first
            // makes the following assignment of true always a change from false.
            MenuBtnCommand = new Command(
                execute: () =>
                {
                    (Application.Current.MainPage as FlyoutPage).IsPresented = false;
                    (Application.Current.MainPage as FlyoutPage).IsPresented = true;
                }
            );
        }

        /// <summary>
        /// This is async void and reached only through the selection command; indices outside 1 to
        /// 4 do nothing. Case 1 opens the platform's settings page for this app; cases 2 to 4 push
        /// a SettingsWebViewPage titled with the matching item's Title.
        /// </summary>
        private async void LaunchActionForItemSelected(int index)
        {
            switch (index)
            {
                case 1:
                    AppInfo.ShowSettingsUI();
                    break;
                case 2:
                    await _navigation.PushAsync(new SettingsWebViewPage(SettingsItems.Single(x => x.Index == index).Title, Constants.urlHelpCenter));
                    break;
                case 3:
                    await _navigation.PushAsync(new SettingsWebViewPage(SettingsItems.Single(x => x.Index == index).Title, Constants.urlPrivacyPolicy));
                    break;
                case 4:
                    await _navigation.PushAsync(new SettingsWebViewPage(SettingsItems.Single(x => x.Index == index).Title, Constants.urlTermsAndConditions));
                    break;
            }
        }

    }
}
