/*
 * Builds a Xamarin.Forms settings page whose XAML bindings read from a view model given this
 * page's navigation.
 */
using XF = Xamarin.Forms;
using Quavefen.ViewModels.SettingsModels;

namespace Quavefen.Pages.SettingsPages
{
    public partial class SettingsPage : XF.ContentPage
    {
        SettingsViewModel _settingsViewModel = null;
        public SettingsPage()
        {
            InitializeComponent();

            this._settingsViewModel = new SettingsViewModel(this.Navigation);
            // Child elements inherit this BindingContext unless they set their own.
            this.BindingContext = _settingsViewModel;
        }
    }
}
