/*
 * Backs a device details page: it holds one BLEDeviceModel for binding, a back command that pops
 * the page and a settings command that pushes a SettingsDevicePage for that model. The constructor
 * stores the navigation first because the message handler and both commands read it later. It then
 * subscribes to "deviceDeleted" so the page leaves the stack when the settings screen removes the
 * device.
 */
using Quavefen.Models;
using Quavefen.Pages.DevicesPages;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace Quavefen.ViewModels.DevicesModels
{
    public class DetailsDeviceViewModel : BaseViewModel
    {
        #region -- Private helpers --

        private INavigation _navigation;

        #endregion

        #region -- Public properties --

        private BLEDeviceModel bleDeviceModel;
        public BLEDeviceModel BLEDeviceModel
        {
            get => bleDeviceModel;
            set
            {
                // The guard skips PropertyChanged when the same instance is assigned again, so
                // bindings are not refreshed for no change.
                if (Equals(bleDeviceModel, value))
                    return;
                bleDeviceModel = value;
                OnPropertyChanged();
            }
        }

        public ICommand BackBtnCommand
        {
            get => backBtnCommand;
            set
            {
                if (Equals(backBtnCommand, value))
                    return;
                backBtnCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand SettingsDeviceCommand
        {
            get => settingsDeviceCommand;
            set
            {
                if (Equals(settingsDeviceCommand, value))
                    return;
                settingsDeviceCommand = value;
                OnPropertyChanged();
            }
        }

       
        #endregion

        #region -- Constructor --
        /// <summary>
        /// The navigation passed in must be the stack this page is pushed on, since the
        /// "deviceDeleted" handler searches that stack for a page bound to this instance.
        /// </summary>
        public DetailsDeviceViewModel(INavigation navigation, BLEDeviceModel bleDeviceModel)
        {
            _navigation = navigation;
            BLEDeviceModel = bleDeviceModel;
            // When the settings screen reports "deviceDeleted", this page also pops itself so the
            // details of the removed device are no longer shown. There is no matching Unsubscribe
            // here, so a details page left earlier still hears it: only one on the stack pops.
            MessagingCenter.Subscribe<SettingsDeviceViewModel>(this, "deviceDeleted", async sender =>
            {
                if (_navigation.NavigationStack.Any(page => page.BindingContext == this))
                    await _navigation.PopAsync();
            });
            InitBackBtnCommand();
            InitSettingsDeviceCommand();
        }
        #endregion

        #region -- Public Methods --
        private void InitBackBtnCommand()
        {
            BackBtnCommand = new Command(async () => await _navigation.PopAsync());
        }

        private void InitSettingsDeviceCommand()
        {
            // The lambda reads BLEDeviceModel when the command runs, so the settings page gets
            // whatever model is bound at the time of the tap.
            SettingsDeviceCommand = new Command(async () => await _navigation.PushAsync(new SettingsDevicePage(BLEDeviceModel)));
        }
        #endregion

        #region -- Private helpers --
        private ICommand backBtnCommand;
        private ICommand settingsDeviceCommand;
        #endregion
    }
}
