/*
 * Runs the forgot-password screen. The Send command checks that an e-mail was entered, then asks
 * the REST service to start a password reset; on success it pushes an OTP page carrying the
 * returned request ID. A single flag, _isBtnSendEnabled, is the Send command's canExecute:
 * validation clears it, and either a failed check or the end of the request sets it again, with
 * RefreshCanExecutes telling bound buttons to re-read it. Server errors, thrown exceptions and
 * lack of internet are shown as alerts or a toast, and the Back command pops the current page.
 */
using Acr.UserDialogs;
using Quavefen.Pages.LoginPages;
using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.Resources;
using Quavefen.Services;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.ViewModels.LoginModels
{
    public class ForgotPasswordViewModel : BaseViewModel
    {
        private INavigation _navigation;
        private UserWithoutPasswordFormModel _userForm;
        private ICommand _sendCommand;
        private ICommand _backBtnCommand;

        public UserWithoutPasswordFormModel UserForm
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

        public IRESTService RESTService
        {
            get
            {
                // Resolved from DependencyService on each access, asking for the shared global
                // instance rather than a new one.
                return Xamarin.Forms.DependencyService.Get<IRESTService>(DependencyFetchTarget.GlobalInstance);
            }
        }

        public ICommand SendCommand
        {
            get => _sendCommand;
            set
            {
                if (Equals(_sendCommand, value))
                    return;

                _sendCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand BackBtnCommand
        {
            get => _backBtnCommand;
            set
            {
                if (Equals(_backBtnCommand, value))
                    return;

                _backBtnCommand = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Backs the Send command's canExecute and starts true, so the button is usable before any
        /// validation.
        /// </summary>
        private bool _isBtnSendEnabled = true;
        public ForgotPasswordViewModel(INavigation navigation)
        {
            _navigation = navigation;
            // InitSendCommand also creates UserForm, so the form exists as soon as the constructor
            // returns.
            InitSendCommand();
            InitBackBtnCommand();
        }

        private void InitSendCommand()
        {
            UserForm = new UserWithoutPasswordFormModel();
            SendCommand = new Command(
                    execute: () =>
                    {
                        if (ValidateForm())
                        {
                            // This is an async void call, so execute returns at once while the
                            // request runs, and the still-cleared flag keeps Send disabled
                            // meanwhile.
                            SendMailForgotPassword();
                        }
                    },
                    canExecute: () =>
                    {
                        return _isBtnSendEnabled;
                    }
                );
        }

        private void InitBackBtnCommand()
        {
            BackBtnCommand = new Command(
                execute: async () =>
                {
                    await _navigation.PopAsync();
                }
            );
        }

        /// <summary>
        /// Disables Send while checking, and re-enables it when the check fails; a request that
        /// goes out re-enables it when it ends. Only an empty or null e-mail fails; the format is
        /// not checked.
        /// </summary>
        private bool ValidateForm()
        {
            _isBtnSendEnabled = false;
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

            _isBtnSendEnabled = string.IsNullOrEmpty(UserForm.Email.Value);
            RefreshCanExecutes();
            if (string.IsNullOrEmpty(UserForm.Email.Value))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Because this is async void, all failures are handled here: the catch turns any
        /// exception, including one from the REST call, into an alert with the exception message.
        /// </summary>
        private async void SendMailForgotPassword()
        {
            try
            {
                UserDialogs.Instance.ShowLoading(AppResources.Loading);

                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    UserDialogs.Instance.ErrorToast(AppResources.ErrorToastInternetContent, TimeSpan.FromMilliseconds(Constants.durationToast));
                    // Returning here still runs the finally block, which re-enables Send and hides
                    // the loading overlay.
                    return;
                }

                InitiatePasswordResetResponse response = await RESTService.InitiatePasswordResetAsync(UserForm.Email.Value);
                // A null ErrorResponseModel is treated as success; otherwise its Message is shown
                // to the user.
                if (response.ErrorResponseModel == null)
                {
                    await _navigation.PushAsync(new OTPPage(response.RequestID));
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync(
                        response.ErrorResponseModel.Message,
                        AppResources.AlertErrorTitle,
                        AppResources.AlertErrorButtonConfirm
                     );
                }
            }
            catch (Exception ex)
            {
                await UserDialogs.Instance.AlertAsync(
                       ex.Message,
                       AppResources.AlertErrorTitle,
                       AppResources.AlertErrorButtonConfirm
                );
            }
            finally
            {
                // This runs on every exit path, including the offline return, so Send is
                // re-enabled after any request attempt.
                _isBtnSendEnabled = true;
                RefreshCanExecutes();
                // The loading overlay stays visible 500 ms after the outcome, including after the
                // OTP page is pushed, before it is hidden.
                await Task.Delay(500);
                UserDialogs.Instance.HideLoading();
            }

        }



        private void RefreshCanExecutes()
        {
            // ChangeCanExecute is raised on the main thread because this is called after awaits.
            // It relies on SendCommand still holding the Command built in InitSendCommand, since
            // the as-cast yields null for any other ICommand.
            Device.BeginInvokeOnMainThread(() =>
            {
                (SendCommand as Command).ChangeCanExecute();

            });
        }
    }
}
