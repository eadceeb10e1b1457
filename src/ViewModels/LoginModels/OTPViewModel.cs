/*
 * Backs the screen where a one-time code and a new password are entered to complete the reset tied
 * to a request ID. Validating first checks that the code has at least six characters and the
 * password is non-empty, marking failures through a box colour and the form's error message. When
 * both pass, it sends the form through the REST service. The _isBtnValidateEnabled flag, pushed to
 * the button through RefreshCanExecutes, keeps validate disabled while a check or request is under
 * way. The show/hide command toggles masking on the supplied entry while keeping its cursor and
 * focus.
 */
using Acr.UserDialogs;
using Quavefen.Controls;
using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.Resources;
using Quavefen.Services;
using System;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.ViewModels.LoginModels
{
    public class OTPViewModel : BaseViewModel
    {
        #region -- Private helpers --

        private INavigation _navigation;

        #endregion

        #region -- Public properties --

        /// <summary>
        /// Read from the application resources when the view model is built, and restored to this
        /// same key when the code is valid.
        /// </summary>
        private Color backgroundColorBoxView = (Color)Application.Current.Resources["BoxViewBackgroundColor"];
        public Color BackgroundColorBoxView
        {
            get => backgroundColorBoxView;
            set
            {
                if (backgroundColorBoxView == value)
                    return;
                backgroundColorBoxView = value;
                OnPropertyChanged();
            }
        }

        private String editorText;
        public String EditorText
        {
            get => editorText;
            set
            {
                if (string.Equals(editorText, value, StringComparison.Ordinal))
                    return;
                editorText = value;
                OnPropertyChanged();
            }
        }

        private Boolean isBtnValidateEnabled = true;
        /// <summary>
        /// Private but change-notifying; ValidateCommand's CanExecute reads it, and
        /// RefreshCanExecutes must follow each change for the button to update.
        /// </summary>
        private Boolean _isBtnValidateEnabled
        {
            get => isBtnValidateEnabled;
            set
            {
                if (isBtnValidateEnabled == value)
                    return;
                isBtnValidateEnabled = value;
                OnPropertyChanged();
            }
        }

        private Boolean isPassword = true;
        public Boolean IsPassword
        {
            get => isPassword;
            set
            {
                if (isPassword == value)
                    return;
                isPassword = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The initial image matches IsPassword starting true, so the text begins masked.
        /// </summary>
        private ImageSource passwordButtonImage = ImageSource.FromFile("ic_eye_hide.svg");
        public ImageSource PasswordButtonImage
        {
            get => passwordButtonImage;
            set
            {
                if (Equals(passwordButtonImage, value))
                    return;
                passwordButtonImage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The entry control is kept so the show/hide command can restore its cursor position and
        /// focus.
        /// </summary>
        private CustomEntry passwordEntryControl;
        private CustomEntry _passwordEntry
        {
            get => passwordEntryControl;
            set
            {
                if (Equals(passwordEntryControl, value))
                    return;
                passwordEntryControl = value;
                OnPropertyChanged();
            }
        }

        private ResetPasswordFormModel resetPasswordForm;
        public ResetPasswordFormModel ResetPasswordForm
        {
            get => resetPasswordForm;
            set
            {
                if (Equals(resetPasswordForm, value))
                    return;
                resetPasswordForm = value;
                OnPropertyChanged();
            }
        }

        private Boolean isShowHidePasswordVisible;
        public Boolean IsShowHidePasswordVisible
        {
            get => isShowHidePasswordVisible;
            set
            {
                if (isShowHidePasswordVisible == value)
                    return;
                isShowHidePasswordVisible = value;
                OnPropertyChanged();
            }
        }

        private string requestId;
        public string RequestID
        {
            get => requestId;
            set
            {
                if (string.Equals(requestId, value, StringComparison.Ordinal))
                    return;
                requestId = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Resolved through DependencyService on every access instead of being cached.
        /// </summary>
        public IRESTService RESTService => DependencyService.Get<IRESTService>();

        public ICommand BackBtnCommand
        {
            get => backBtnCommand;
            set
            {
                if (Equals(backBtnCommand, value))
                    return;
                backBtnCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand ValidateCommand
        {
            get => validateCommand;
            set
            {
                if (Equals(validateCommand, value))
                    return;
                validateCommand = value;
                OnPropertyChanged();
            }
        }
        public ICommand ShowHidePasswordBtnCommand
        {
            get => showHidePasswordBtnCommand;
            set
            {
                if (Equals(showHidePasswordBtnCommand, value))
                    return;
                showHidePasswordBtnCommand = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region -- Constructor --
        public OTPViewModel(INavigation navigation, CustomEntry passwordEntry, string requestID)
        {
            _navigation = navigation;
            _passwordEntry = passwordEntry;
            // RequestID is set before InitValidateCommand because that method copies it into the
            // new form.
            RequestID = requestID;
            InitBackBtnCommand();
            InitValidateCommand();
            InitShowHidePasswordBtnCommand();
        }
        #endregion

        #region -- Public Methods --
        private void InitBackBtnCommand()
        {
            BackBtnCommand = new Command(async () => await _navigation.PopAsync());
        }

        private void InitValidateCommand()
        {
            // The form, and the Password field the validation reads, are created here, so this
            // must run before ValidateCommand can execute.
            ResetPasswordForm = new ResetPasswordFormModel();
            ResetPasswordForm.RequestID = RequestID;
            ValidateCommand = new Command(() =>
            {
                bool isValid = ValidateOTP();
                if (isValid)
                {
                    ResetPassword();
                }
            }, () => _isBtnValidateEnabled == true);
        }

        private bool ValidateOTP()
        {
            // The button is disabled for the duration of the check so repeated taps do not start
            // parallel validations.
            _isBtnValidateEnabled = false;
            RefreshCanExecutes();

            bool isOTPValid;
            // Only a minimum length is checked: null or "12345" fails, while "123456" and
            // "1234567" both pass.
            if (EditorText == null || EditorText.Length < 6)
            {
                BackgroundColorBoxView = (Color)Application.Current.Resources["EntryEmptyBorderColor"];
                isOTPValid = false;
            }
            else
            {
                BackgroundColorBoxView = (Color)Application.Current.Resources["BoxViewBackgroundColor"];
                isOTPValid = true;
            }

            bool isPasswordValid;
            // Only null or empty counts as missing; a password of spaces passes.
            if (string.IsNullOrEmpty(ResetPasswordForm.Password.Value))
            {
                ResetPasswordForm.Password.NotValidMessageError = AppResources.PasswordEmptyPlaceholder;
                ResetPasswordForm.Password.IsNotValid = true;
                isPasswordValid = false;
            }
            else
            {
                ResetPasswordForm.Password.IsNotValid = false;
                isPasswordValid = true;
            }

            // The button is enabled again when validation fails, so the user can correct the
            // fields and retry; a reset request that goes out enables it again when it ends.
            _isBtnValidateEnabled = !isOTPValid || !isPasswordValid;
            RefreshCanExecutes();

            if (!isOTPValid || !isPasswordValid)
                return false;
            else return true;
        }

        private void InitShowHidePasswordBtnCommand()
        {
            ShowHidePasswordBtnCommand = new Command(() =>
            {
                // The image is chosen from the value before the flip: while masked, tapping
                // switches to ic_eye as the text becomes visible.
                if (IsPassword)
                    PasswordButtonImage = ImageSource.FromFile("ic_eye.svg");
                else
                    PasswordButtonImage = ImageSource.FromFile("ic_eye_hide.svg");

                // The cursor position is saved before IsPassword changes and written back
                // afterwards, so the caret stays where it was.
                var cursorPosition = _passwordEntry.CursorPosition;
                IsPassword = !IsPassword;

                // Cursor and focus are restored only when the password has text and the entry had
                // focus. Focus is requested through a posted main-thread call so it runs after the
                // masking change.
                if (ResetPasswordForm.Password.Value.Length > 0 && _passwordEntry.IsFocused)
                {
                    _passwordEntry.CursorPosition = cursorPosition;
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        _passwordEntry.Focus();
                    });
                }
            });
        }

        /// <summary>
        /// Started without await from ValidateCommand. The finally block runs on every path,
        /// including the early return for no internet, to re-enable the button and hide the loading
        /// dialog.
        /// </summary>
        private async void ResetPassword()
        {
            try
            {
                UserDialogs.Instance.ShowLoading(AppResources.Loading);

                // Without internet access a toast is shown and no request is sent.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    UserDialogs.Instance.ErrorToast(AppResources.ErrorToastInternetContent, TimeSpan.FromMilliseconds(Constants.durationToast));
                    return;
                }

                // The typed code goes into Token just before sending, so edits made after an
                // earlier failed attempt are included.
                ResetPasswordForm.Token = EditorText;
                ResetPasswordResponse resetPasswordResponse = await RESTService.ResetPasswordAsync(ResetPasswordForm);

                // A null ErrorResponseModel is treated as success; otherwise the server's message
                // is shown.
                if (resetPasswordResponse.ErrorResponseModel == null)
                {
                    await UserDialogs.Instance.AlertAsync(AppResources.AlertSuccessResetPassword, AppResources.AlertSuccessTitle, AppResources.AlertSuccessButtonConfirm);

                    // The loop runs once, for index 1, removing the page just below the top of the
                    // main page's stack. For a stack A, B, C, B is removed here and C is then
                    // popped, leaving A.
                    for (var index = 1; index < 2; index++)
                    {
                        Application.Current.MainPage.Navigation.RemovePage(Application.Current.MainPage.Navigation.NavigationStack[Application.Current.MainPage.Navigation.NavigationStack.Count - 2]);
                    }

                    await _navigation.PopAsync();
                }
                else
                {
                    await UserDialogs.Instance.AlertAsync(resetPasswordResponse.ErrorResponseModel.Message, AppResources.AlertErrorTitle, AppResources.AlertErrorButtonConfirm);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the request or the navigation steps is shown as an alert with
                // its message.
                await UserDialogs.Instance.AlertAsync(ex.Message, AppResources.AlertErrorTitle, AppResources.AlertErrorButtonConfirm);
            }
            finally
            {
                _isBtnValidateEnabled = true;
                RefreshCanExecutes();
                UserDialogs.Instance.HideLoading();
            }
        }

        private void RefreshCanExecutes()
        {
            // Posted to the main thread because the button's enabled state is UI state, and this
            // is also called after awaits that may return elsewhere.
            Device.BeginInvokeOnMainThread(() => (ValidateCommand as Command).ChangeCanExecute());
        }
        #endregion

        #region -- Private helpers --
        private ICommand backBtnCommand;
        private ICommand validateCommand;
        private ICommand showHidePasswordBtnCommand;
        #endregion
    }
}
