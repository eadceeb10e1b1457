/*
 * Builds the devices page from XAML, binds it to a view model given the page's navigation, and
 * opens the app's flyout menu on request.
 */
using System;
using Quavefen.ViewModels.DevicesModels;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.DevicesPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevicesPage : ContentPage
    {
        DevicesViewModel _devicesViewModel;
        public DevicesPage()
        {
            InitializeComponent();
            _devicesViewModel = new DevicesViewModel(Navigation);
            BindingContext = _devicesViewModel;
        }

        /// <summary>
        /// Assumes the app's root page is a FlyoutPage; setting IsPresented to true shows its menu.
        /// </summary>
        void MenuBtnClicked(object sender, EventArgs e)
        {
            (App.Current.MainPage as Xamarin.Forms.FlyoutPage).IsPresented = true;
        }
    }
}
