/*
 * Builds the device scan screen by handing a view model the page's navigation, the expected serial
 * number, three animation views and the bypass flag, then binding the page to it.
 */
using Lottie.Forms;
using Quavefen.Services;
using Quavefen.ViewModels.ScanDeviceModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.ConnectDevicePages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanDevicePage : ContentPage
    {
        private ScanDeviceViewModel _scanDeviceViewModel;

        public ScanDevicePage(string deviceSerialNumberExpected, bool bypassBarcodePage)
        {
            // Must run first, because it creates loaderAnimation, successAnimation and
            // errorAnimation, which the view model receives below.
            InitializeComponent();

            _scanDeviceViewModel = new ScanDeviceViewModel(Navigation, deviceSerialNumberExpected, loaderAnimation, successAnimation, errorAnimation, bypassBarcodePage);
            this.BindingContext = _scanDeviceViewModel;
        }
    }
}
