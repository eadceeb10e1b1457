/*
 * Drives the login screen. LoginCommand checks that e-mail and password are filled in, then
 * LoginApi sends the form to the REST service. It either shows an error alert or, on receiving a
 * token, registers the device, starts the BLE service and replaces the root page with the menu.
 * _isBtnLoginEnabled is the login command's canExecute and is cleared for validation plus the
 * request, with RefreshCanExecutes pushing each change to bound buttons. A show/hide command flips
 * password masking and the eye icon on the password entry passed in by the page, while the
 * forgot-password and create-account commands open a page or the system browser.
 */
using Acr.UserDialogs;
using Quavefen.Pages.LoginPages;
using Quavefen.Controls;
using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.Resources;
using Quavefen.Services;
using Quavefen.Helpers;
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Quavefen.Pages;
using System.Threading.Tasks;

namespace Quavefen.ViewModels.LoginModels
{
    public class LoginViewModel : BaseViewModel
    {
        private INavigation _navigation;
        private UserFormModel _userForm;
        /// <summary>
        /// Bound to the entry's masking; true means the password is hidden.
        /// </summary>
        private bool _isPassword = true;
        private bool _isShowHidePasswordVisible = false;
        /// <summary>
        /// Starts as the hide icon so it agrees with IsPassword being true.
        /// </summary>
        private ImageSource _passwordButtonImage = ImageSource.FromFile("ic_eye_hide.svg");
        private CustomEntry _passwordEntryControl;
        private ICommand _forgotPasswordCommand;
        private ICommand _loginCommand;
        private ICommand _createAccountCommand;
        private ICommand _showHidePasswordBtnCommand;
        private bool _isBtnLoginEnabled = true;

        public UserFormModel UserForm
        {
            get => _userForm;
            set
            {
                if (Equals(_userForm, value))
                    return;

                _userForm = value;
                OnPropertyChanged();
            }
        }

        public bool IsPassword
        {
            get => _isPassword;
            set
            {
                if (_isPassword == value)
                    return;

                _isPassword = value;
                OnPropertyChanged();
            }
        }

        public bool IsShowHidePasswordVisible
        {
            get => _isShowHidePasswordVisible;
            set
            {
                if (_isShowHidePasswordVisible == value)
                    return;

                _isShowHidePasswordVisible = value;
                OnPropertyChanged();
            }
        }

        public IRESTService RESTService
        {
            get
            {
                return Xamarin.Forms.DependencyService.Get<IRESTService>(DependencyFetchTarget.GlobalInstance);
            }
        }

        public ImageSource PasswordButtonImage
        {
            get => _passwordButtonImage;
            set
            {
                if (Equals(_passwordButtonImage, value))
                    return;

                _passwordButtonImage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The page's password control, held so the show/hide command can read and restore its
        /// cursor and focus; it is set only in the constructor.
        /// </summary>
        private CustomEntry _passwordEntry
        {
            get => _passwordEntryControl;
            set
            {
                if (Equals(_passwordEntryControl, value))
                    return;

                _passwordEntryControl = value;
                OnPropertyChanged();
            }
        }

        public ICommand ForgotPasswordCommand
        {
            get => _forgotPasswordCommand;
            set
            {
                if (Equals(_forgotPasswordCommand, value))
                    return;

                _forgotPasswordCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand LoginCommand
        {
            get => _loginCommand;
            set
            {
                if (Equals(_loginCommand, value))
                    return;

                _loginCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand CreateAccountCommand
        {
            get => _createAccountCommand;
            set
            {
                if (Equals(_createAccountCommand, value))
                    return;

                _createAccountCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand ShowHidePasswordBtnCommand
        {
            get => _showHidePasswordBtnCommand;
            set
            {
                if (Equals(_showHidePasswordBtnCommand, value))
                    return;

                _showHidePasswordBtnCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// passwordEntry must be the page's password CustomEntry; the show/hide command
        /// dereferences it without a null check.
        /// </summary>
        public LoginViewModel(INavigation navigation, CustomEntry passwordEntry)
        {
            _navigation = navigation;
            _passwordEntry = passwordEntry;
            InitForgotPasswordCommand();
            InitLoginCommand();
            InitCreateAccountCommand();
            InitShowHidePasswordBtnCommand();
        }


        private void InitShowHidePasswordBtnCommand()
        {
            ShowHidePasswordBtnCommand = new Command(
                execute: () =>
                {
                    // The icon is chosen from the state before the flip. While masked (IsPassword
                    // true) it becomes ic_eye because the text is about to be shown, and while
                    // shown it returns to ic_eye_hide.
                    if (IsPassword)
                    {
                        PasswordButtonImage = ImageSource.FromFile("ic_eye.svg");
                    }
                    else
                    {
                        PasswordButtonImage = ImageSource.FromFile("ic_eye_hide.svg");
                    }

                    // The cursor position is captured before IsPassword changes so it can be
                    // written back afterwards; for example, a cursor at 4 in a seven-character
                    // password is put back at 4.
                    int pos = _passwordEntry.CursorPosition;
                    IsPassword = !IsPassword;
                    // Restoring happens only when there is text and the entry has focus, so
                    // toggling an unfocused or empty field does not pull focus into it.
                    if (UserForm.Password.Value.Length > 0 && _passwordEntry.IsFocused)
                    {
                        _passwordEntry.CursorPosition = pos;
                        // Focus is queued on the main thread rather than requested directly inside
                        // the command.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            _passwordEntry.Focus();

                        });
                    }

                }
            );
        }

        /// <summary>
        /// Forgot the password
        /// </summary>
        private void InitForgotPasswordCommand()
        {
            ForgotPasswordCommand = new Command(
                execute: () =>
                {
                    // PushAsync is not awaited, so the command returns while the animated push of
                    // ForgotPasswordPage proceeds.
                    _navigation.PushAsync(new ForgotPasswordPage(), true);
                }
            );
        }

        /// <summary>
        /// Create an account
        /// </summary>
        private void InitCreateAccountCommand()
        {
            CreateAccountCommand = new Command(
                execute: async () =>
                {
                    // Opens the account-creation URL from Constants in the platform's preferred
                    // browser mode, outside the app's navigation stack.
                    await Browser.OpenAsync(Constants.urlCreateAccount, BrowserLaunchMode.SystemPreferred);
                }
            );
        }

        /// <summary>
        /// Login
        /// </summary>
        private void InitLoginCommand()
        {
            // UserForm is created here, before LoginCommand, so validation always has a form to
            // read.
            UserForm = new UserFormModel();
            LoginCommand = new Command(
                execute: async () =>
                {
                    // A false result means validation already re-enabled the button; a true result
                    // leaves it disabled until LoginApi's finally block.
                    if (ValidateLoginForm())
                    {
                        await LoginApi();
                    }
                },
                canExecute: () =>
                {
                    return _isBtnLoginEnabled;
                }
            );
        }

        /// <summary>
        /// Check if login form is valid
        /// </summary>
        private bool ValidateLoginForm()
        {
            _isBtnLoginEnabled = false;
            RefreshCanExecutes();

            //email Validation
            if (string.IsNullOrEmpty(UserForm.Email.Value))
            {
                UserForm.Email.NotValidMessageError = AppResources.EmailEmptyPlaceholder;
                UserForm.Email.IsNotValid = true;
            }
            else
            {
                UserForm.Email.IsNotValid = false;
            }

            //password Validation
            if (string.IsNullOrEmpty(UserForm.Password.Value))
            {
                UserForm.Password.NotValidMessageError = AppResources.PasswordEmptyPlaceholder;
                UserForm.Password.IsNotValid = true;
            }
            else
            {
                UserForm.Password.IsNotValid = false;
            }

            if (string.IsNullOrEmpty(UserForm.Email.Value) || string.IsNullOrEmpty(UserForm.Password.Value))
            {
                _isBtnLoginEnabled = true;
                RefreshCanExecutes();
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Login REST API to server
        /// </summary>
        private async Task LoginApi()
        {
            try
            {
                // Offline is reported with a toast, and the return still passes through finally,
                // which re-enables login.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    UserDialogs.Instance.ErrorToast(AppResources.ErrorToastInternetContent, TimeSpan.FromMilliseconds(Constants.durationToast));
                    return;
                }

                UserModel response = await RESTService.LoginWithCredentialsAsync(UserForm);
                // A non-null Message is checked first, so a response carrying both a message and a
                // token is treated as an error.
                if (response != null && response.Message != null)
                {
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(
                        response.Message,
                        AppResources.AlertErrorTitle,
                        AppResources.AlertErrorButtonConfirm
                    );
                }
                else if (response != null && response.Token != null)
                {
                    // Device registration is awaited before the root page changes; if it throws,
                    // the catch shows its message and the user stays on the login page.
                    await UtilHelper.RegisterOrUpdateDeviceAsync();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The root page is replaced on the main thread because this runs after
                        // awaits.
                        // Start BLE Service, as the launch screen does for a stored token
                        BLEService.GetInstance();
                        Application.Current.MainPage = new MenuPage();
                    });
                }
                else
                {
                    // Reached when the response is null or has neither a message nor a token.
                    UserDialogs.Instance.HideLoading();
                    await UserDialogs.Instance.AlertAsync(
                        AppResources.UnknownErrorLogin,
                        AppResources.AlertErrorTitle,
                        AppResources.AlertErrorButtonConfirm
                    );
                }
            }
            catch (Exception ex)
            {
                UserDialogs.Instance.HideLoading();
                await UserDialogs.Instance.AlertAsync(
                    ex.Message,
                    AppResources.AlertErrorTitle,
                    AppResources.AlertErrorButtonConfirm
                );
            }
            finally
            {
                // This runs on every path, including success, so the flag is true again even after
                // the root page is replaced.
                _isBtnLoginEnabled = true;
                RefreshCanExecutes();
            }
        }


        private void RefreshCanExecutes()
        {
            // Marshals ChangeCanExecute onto the main thread because it is called after awaits;
            // LoginCommand must still be the Command from InitLoginCommand for the cast to
            // succeed.
            Device.BeginInvokeOnMainThread(() =>
            {
                (LoginCommand as Command).ChangeCanExecute();

            });
        }
    }
}
