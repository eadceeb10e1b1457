using Quavefen.ViewModels.LoginModels;
using Xamarin.Forms;

namespace Quavefen.Pages.LoginPages
{
    public partial class LoginPage : ContentPage
    {
        LoginViewModel _loginViewModel;
        public LoginPage()
        {
            InitializeComponent();
            // The view model keeps the password entry to restore its cursor and focus when the
            // masking changes.
            _loginViewModel = new LoginViewModel(Navigation, passwordEntry);
            BindingContext = _loginViewModel;
        }

        #region Events
        private void PasswordEntryTextChanged(object sender, TextChangedEventArgs e)
        {
            // The show/hide button only appears once the password has at least one character.
            _loginViewModel.IsShowHidePasswordVisible = !string.IsNullOrEmpty(passwordEntry.Text);
        }
        #endregion
    }
}
