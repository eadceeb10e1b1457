/*
 * Builds the device settings page and binds it to a view model that receives the selected BLE
 * device.
 */
using Quavefen.Models;
using Quavefen.ViewModels.DevicesModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.DevicesPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsDevicePage : ContentPage
    {
        public SettingsDevicePage(BLEDeviceModel bleDeviceModel)
        {
            InitializeComponent();
            // Passing this page's Navigation lets the view model push and pop pages on this page's
            // stack.
            BindingContext = new SettingsDeviceViewModel(Navigation, bleDeviceModel);
        }
    }
}
