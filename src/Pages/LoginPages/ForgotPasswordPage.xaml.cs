/*
 * Builds the XAML-declared page and binds it to a view model that holds this page's navigation.
 */
using Xamarin.Forms;
using Quavefen.ViewModels.LoginModels;
using Quavefen.Controls;

namespace Quavefen.Pages.LoginPages
{
    public partial class ForgotPasswordPage : ContentPage
    {
        public ForgotPasswordPage()
        {
            InitializeComponent();
            // Bindings declared in the XAML resolve against this view model instance.
            BindingContext = new ForgotPasswordViewModel(Navigation);
        }
    }
}
