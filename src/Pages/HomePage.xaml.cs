/*
 * Loads the home page layout, then creates its view model with the page's navigation and binds it
 * as data context.
 */
using Quavefen.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages
{
    public partial class HomePage : ContentPage
    {
        private HomeViewModel _homeViewModel;
        public HomePage()
        {
            InitializeComponent();
            _homeViewModel = new HomeViewModel(Navigation);
            BindingContext = _homeViewModel;
        }
    }
}
