/*
 * Drives the instructions step of connecting a device. It holds the expected serial number and a
 * flag for skipping the barcode page, and it picks a pairing animation from the serial's last two
 * characters. The constructor stores its inputs, builds the four commands and then sets the
 * animation; the serial must already be stored by then, because the animation choice reads it.
 * Next pushes a ScanDevicePage carrying the serial and the flag, while cancel, close and back
 * clear the serial and pop a modal if the main page has one open. Cancel pops through the main
 * page's navigation, and close and back pop through the injected one.
 */
using System;
using System.Windows.Input;
using Quavefen.Pages.ConnectDevicePages;
using Xamarin.Forms;

namespace Quavefen.ViewModels.ConnectDeviceModels
{
    public class InstructionsViewModel : BaseViewModel
    {
        private INavigation _navigation;
        /// <summary>
        /// Serial number handed to ScanDevicePage by the next command and set to null by cancel,
        /// close and back.
        /// </summary>
        private string _deviceSerialNumberExpected;

        #region property_bypassBarcodePage
        private bool _bypassBarcodePage;

        public bool BypassBarcodePage
        {
            get => _bypassBarcodePage;
            set
            {
                if (_bypassBarcodePage == value) return;
                _bypassBarcodePage = value;
                RaisePropertyChanged();
            }
        }
        #endregion

        #region animation_file
        private string _animationFile;

        public string AnimationFile
        {
            get => _animationFile;
            set
            {
                // The comparison is ordinal, so a path that differs only in letter case still
                // counts as a change and raises a notification.
                if (string.Equals(_animationFile, value, StringComparison.Ordinal)) return;
                _animationFile = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        
        #region command
        
        #region property_cancelCommand
        private ICommand _cancelCommand;

        public ICommand CancelCommand
        {
            get => _cancelCommand;
            set
            {
                if (Equals(_cancelCommand, value)) return;
                _cancelCommand = value;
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
        
        #region property_nextCommand
        private ICommand _nextCommand;

        public ICommand NextCommand
        {
            get => _nextCommand;
            set
            {
                if (Equals(_nextCommand, value)) return;
                _nextCommand = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        
        #region property_backBtnCommand
        private ICommand _backBtnCommand;

        public ICommand BackBtnCommand
        {
            get => _backBtnCommand;
            set
            {
                if (Equals(_backBtnCommand, value)) return;
                _backBtnCommand = value;
                RaisePropertyChanged();
            }
        }
        #endregion
        #endregion

        public InstructionsViewModel(INavigation navigation, string deviceSerialNumberExpected, bool bypassBarcodePage  = false)
        {
            _navigation = navigation;
            BypassBarcodePage = bypassBarcodePage;
            // This must be assigned before SetCurrentAnimationFile runs at the end of the
            // constructor. A null serial throws NullReferenceException there, and a serial shorter
            // than two characters makes Substring throw ArgumentOutOfRangeException.
            _deviceSerialNumberExpected = deviceSerialNumberExpected;
            
            InitNextCommand();
            InitCancelCommand();
            InitBackBtnCommand();
            InitCloseBtnCommand();
            SetCurrentAnimationFile();
        }

        #region command

        private void InitNextCommand()
        {
            NextCommand = new Command(() =>
            {
                // The push is not awaited, so the command returns at once. The field is read when
                // the command runs, so after cancel, close or back have cleared it, next passes
                // null.
                _navigation.PushAsync(new ScanDevicePage(_deviceSerialNumberExpected, BypassBarcodePage));
            });
        }
        
        private void InitCancelCommand()
        {
            CancelCommand = new Command(async () =>
            {
                // The serial is cleared before the check, so it is dropped even when no modal page
                // is open to pop.
                _deviceSerialNumberExpected = null;
                if (Application.Current.MainPage.Navigation.ModalStack.Count != 0)
                {
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }
            });
        }
        
        private void InitCloseBtnCommand()
        {
            CloseBtnCommand = new Command(async () =>
            {
                _deviceSerialNumberExpected = null;
                if (Application.Current.MainPage.Navigation.ModalStack.Count != 0)
                {
                    // The condition checks the main page's modal stack, but the pop goes through
                    // the navigation given to the constructor.
                    await _navigation.PopModalAsync();
                }
            });
        }
        
        private void InitBackBtnCommand()
        {
            BackBtnCommand = new Command(async () =>
            {
                // Same sequence as close: clear the serial, then pop through the injected
                // navigation only when the main page's modal stack is non-empty.
                _deviceSerialNumberExpected = null;
                if (Application.Current.MainPage.Navigation.ModalStack.Count != 0)
                {
                    await _navigation.PopModalAsync();
                }
            });
        }
        #endregion


        private void SetCurrentAnimationFile()
        {
            // Takes the last two characters; for example, the serial "ABC1234X7" yields "X7",
            // which is compared ordinally with Constants.endBlueDeviceSerialNumber.
            if (_deviceSerialNumberExpected.Substring(_deviceSerialNumberExpected.Length - 2) == Constants.endBlueDeviceSerialNumber)
            {
                AnimationFile = "Animations/blue_device_pairing.json";
                return;
            }
            else if (_deviceSerialNumberExpected.Substring(_deviceSerialNumberExpected.Length - 2) == Constants.endBrownDeviceSerialNumber)
            {
                // Reached only when the suffix is not the blue one but equals
                // Constants.endBrownDeviceSerialNumber.
                AnimationFile = "Animations/brown_device_pairing.json";
                return;
            }
            else
            {
                // Any other suffix falls back to the blue animation, so blue is the default
                // choice.
                AnimationFile = "Animations/blue_device_pairing.json";
            }
        }
    }
}
