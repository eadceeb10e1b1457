using System.Windows.Input;
using Xamarin.Forms;

namespace Quavefen.ViewModels
{
    /// <summary>
    /// First page shown in the menu's detail: a title and the button that opens the menu.
    /// </summary>
    public class HomeViewModel : BaseViewModel
    {
        public ICommand MenuBtnCommand { get; }

        public HomeViewModel(INavigation navigation)
        {
            MenuBtnCommand = new Command(
                execute: () =>
                {
                    (Application.Current.MainPage as FlyoutPage).IsPresented = false;
                    (Application.Current.MainPage as FlyoutPage).IsPresented = true;
                }
            );
        }
    }
}
