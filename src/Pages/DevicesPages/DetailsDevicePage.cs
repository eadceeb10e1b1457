/*
 * Shows one BLE device by binding the page to a view model built from its navigation and device.
 */
using Quavefen.Models;
using Quavefen.ViewModels.DevicesModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.DevicesPages
{
    public partial class DetailsDevicePage : ContentPage
    {
        public DetailsDevicePage(BLEDeviceModel bleDeviceModel)
        {
            InitializeComponent();
            // Set after InitializeComponent, so the elements loaded from XAML inherit this
            // context.
            this.BindingContext = new DetailsDeviceViewModel(Navigation, bleDeviceModel);
        }
    }
}
