/*
 * Backs a modal barcode-scanning screen with two bindable flags for scanning and analyzing, and a
 * command that closes the screen. Each setter raises a change notification only when the value
 * actually changes. The close command first stops scanning, then, on the main thread, pops the top
 * modal page from the application's main page if a modal is open.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace Quavefen.ViewModels.ConnectDeviceModels
{
    public class BarcodeViewModel : BaseViewModel
    {
        private INavigation Navigation;
        
        #region property_isScanning
        private bool _isScanning;

        public bool IsScanning
        {
            get => _isScanning;
            set
            {
                // Equal values return early, so assigning the current value raises no
                // PropertyChanged event.
                if (_isScanning == value) return;
                _isScanning = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        
        #region property_isAnalyzing
        private bool _isAnalyzing;

        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set
            {
                if (_isAnalyzing == value) return;
                _isAnalyzing = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        
        #region property_closeBtnCommand
        private ICommand _closeBtnCommand;

        public ICommand CloseBtnCommand
        {
            get => _closeBtnCommand;
            set
            {
                if (Equals(_closeBtnCommand, value)) return;
                _closeBtnCommand = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        
        public BarcodeViewModel(INavigation navigation)
        {
            Navigation = navigation;
            InitCloseBtnCommand();
        }

        #region command
        private void InitCloseBtnCommand()
        {
            CloseBtnCommand = new Command(() =>
            {
                // IsAnalyzing is cleared only when IsScanning was true; if scanning had already
                // stopped, analyzing keeps whatever value it had.
                if (IsScanning)
                {
                    IsScanning = false;
                    IsAnalyzing = false;
                }

                // Navigation touches the UI, so it is posted to the main thread; the command
                // returns before the pop finishes.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // This check makes closing a no-op when no modal page is open.
                    if (Application.Current.MainPage.Navigation.ModalStack.Count != 0)
                    {
                        await Application.Current.MainPage.Navigation.PopModalAsync();
                    }
                    return; 
                });
                
            });
        }
        #endregion
    }
}
