/*
 * Shows the settings of one device by binding the page to a SettingsDeviceViewModel built from the
 * given navigation stack and device model.
 */
using Quavefen.Models;
using Quavefen.ViewModels;
using Quavefen.ViewModels.DevicesModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.DevicesPages
{
    public partial class SettingsDevicePage : Xamarin.Forms.ContentPage
    {
        public SettingsDevicePage(Xamarin.Forms.INavigation navigation, Quavefen.Models.BLEDeviceModel bleDeviceModel)
        {
            InitializeComponent();
            this.BindingContext = new SettingsDeviceViewModel(navigation, bleDeviceModel);
        }
    }
}
