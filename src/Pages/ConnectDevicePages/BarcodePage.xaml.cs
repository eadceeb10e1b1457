/*
 * Scans device barcodes and routes each accepted code by whether the current user already has that
 * device stored. When the page appears it asks for camera permission, then builds a ZXing scanner
 * whose IsScanning and IsAnalyzing are bound to the view model and whose results go to
 * OnScanResult. A scan is handled only if the text after its last slash has the expected serial
 * prefix and one of two suffixes. The follow-up work runs on the main thread and either opens the
 * instructions page, offers to replace a device marked for backend deletion, or warns that the
 * device already exists.
 */
using Quavefen.Models;
using Quavefen.Resources;
using Quavefen.ViewModels.ConnectDeviceModels;
using System;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

namespace Quavefen.Pages.ConnectDevicePages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BarcodePage : ContentPage
    {
        private BarcodeViewModel _barcodeViewModel;
        /// <summary>
        /// Set before the main-thread work is queued, so further scan callbacks arriving meanwhile
        /// are dropped; every branch clears it again.
        /// </summary>
        private bool _isResultPending;
        private ZXingScannerView _scanner;

        /// <summary>
        /// Read from preferences on each access rather than cached, so the lookup always uses the
        /// currently stored user.
        /// </summary>
        private string _userIDPreferences => Preferences.Get("userID", string.Empty);
        public BarcodePage()
        {
            InitializeComponent();
            _barcodeViewModel = new BarcodeViewModel(Navigation);
            BindingContext = _barcodeViewModel;
        }

        public void OnScanResult(ZXing.Result result)
        {
            if (_isResultPending) return;

            // Only the last slash-separated segment is checked, so "a/b/CODE" and a bare "CODE"
            // are judged alike.
            if (!result.Text.Split('/').Last().StartsWith(Constants.startDeviceSerialNumber)) return;
            if (!result.Text.Split('/').Last().EndsWith(Constants.endBlueDeviceSerialNumber)
                && !result.Text.Split('/').Last().EndsWith(Constants.endBrownDeviceSerialNumber)) return;

            _isResultPending = true;

            Device.BeginInvokeOnMainThread(async () =>
            {
                string scannedCode = result.Text.Split('/').Last();
                // Drops the last three characters of the scanned code to get the serial used for
                // lookup, e.g. a 10-character code gives its first 7 characters.
                string serialNumber = scannedCode.Substring(0, scannedCode.Length - 3);
                DBDeviceModel dbDeviceModelExist = App.Database.GetDBDeviceModelBySerialNumberAndUser(int.Parse(_userIDPreferences), serialNumber);
                if (dbDeviceModelExist == null)
                {
                    // Turning analysis off through the binding stops new results before
                    // navigation; the full raw text is passed on, with false meaning no replaced
                    // record.
                    _barcodeViewModel.IsAnalyzing = false;
                    _isResultPending = false;
                    await Navigation.PushAsync(new InstructionsPage(result.Text, false));
                }
                else if (dbDeviceModelExist != null && dbDeviceModelExist.ToBeDeletedFromBackend)
                {
                    // On confirmation the local record is removed and the instructions page is
                    // opened with true; declining only clears the flag, so scanning continues.
                    if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(AppResources.DeviceFoundDeletedContentPopupConfirm, AppResources.DeviceFoundTitlePopupConfirm,
                                            AppResources.AlertConfirmTrue, AppResources.AlertConfirmFalse, null))
                    {
                        _barcodeViewModel.IsAnalyzing = false;
                        _isResultPending = false;
                        App.Database.DeleteDBDeviceModel(dbDeviceModelExist);
                        await Navigation.PushAsync(new InstructionsPage(result.Text, true));
                    }
                    else
                    {
                        _isResultPending = false;
                    }
                }
                else
                {
                    // The device exists and is not marked for deletion, so the user is told and
                    // scanning resumes after the alert.
                    await Application.Current.MainPage.DisplayAlert(AppResources.DeviceFoundTitlePopupConfirm, AppResources.DeviceFoundContentPopupConfirm,
                                            AppResources.DeviceFoundButtonPopupConfirm);
                    _isResultPending = false;
                }
            });
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();

            Device.BeginInvokeOnMainThread(async () =>
            {
                var status = await Helpers.UtilHelper.CheckAndRequestCameraPermission();
                if (status == PermissionStatus.Granted)
                {
                    // The scanner is created only once permission is granted and is placed in the
                    // frame at runtime.
                    _scanner = new ZXingScannerView
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.FillAndExpand
                    };

                    // These bindings resolve against the view model, which the scanner inherits as
                    // its context once it becomes the frame's content.
                    _scanner.SetBinding(ZXingScannerView.IsScanningProperty, "IsScanning");
                    _scanner.SetBinding(ZXingScannerView.IsAnalyzingProperty, "IsAnalyzing");

                    _scanner.OnScanResult += OnScanResult;
                   
                    _barcodeViewModel.IsScanning = true;
                    _barcodeViewModel.IsAnalyzing = true;

                    frameScanner.Content = _scanner;
                    _scanner.AutoFocus();
                }
                else
                {
                    if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync(AppResources.AlertCameraPermissionDeniedContent, AppResources.AlertCameraPermissionDeniedTitle,
                                            AppResources.AlertCameraPermissionDeniedTrue, AppResources.AlertCameraPermissionDeniedFalse, null))
                    {
                        AppInfo.ShowSettingsUI();
                    }
                    // The page is closed as a modal whether or not the user chose to open
                    // settings.
                    await Navigation.PopModalAsync();
                }
            });
        }

        private void AutoFocusClicked(object sender, EventArgs e)
        {
            // Focus in on center point of the preview
            var centerX = (int)(_scanner.X + (_scanner.Width / 2));
            var centerY = (int)(_scanner.Y + (_scanner.Height / 2));

            // Request focus at specific point
            _scanner.AutoFocus(centerX, centerY);
        }
    }
}
