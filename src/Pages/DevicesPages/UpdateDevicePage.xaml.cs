/*
 * Shows the device update screen, giving a new UpdateDeviceViewModel this page's navigation and
 * the chosen BLE device model as its binding context.
 */
using Quavefen.Models;
using Quavefen.ViewModels.DevicesModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.DevicesPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UpdateDevicePage : ContentPage
    {
        public UpdateDevicePage(BLEDeviceModel bleDeviceModel)
        {
            // Builds the XAML-defined controls before the binding context is assigned.
            InitializeComponent();
            BindingContext = new UpdateDeviceViewModel(this.Navigation, bleDeviceModel);


        }

      
    }
}
