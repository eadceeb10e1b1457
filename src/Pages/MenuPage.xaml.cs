/*
 * Tapping a menu row looks up the matching item in the view model, shows a new instance of that
 * item's page type as the detail inside a navigation page, closes the flyout and marks only that
 * item selected.
 */
using Quavefen.Models;
using Quavefen.ViewModels;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuPage : FlyoutPage
    {
        MenuViewModel _menuViewModel;
        public MenuPage()
        {
            InitializeComponent();

            _menuViewModel = new MenuViewModel();

            BindingContext = _menuViewModel;
        }

        void ItemMenuClicked(object sender, System.EventArgs e)
        {
            // The sender must be a Grid whose first gesture recognizer is a tap recognizer
            // carrying an int parameter, or these casts throw.
            var sendersTip = (TapGestureRecognizer)((Grid)sender).GestureRecognizers[0];
            var indexItemMenu = (int)sendersTip.CommandParameter;

            foreach (var itemMenu in _menuViewModel.ItemsMenu)
                itemMenu.Selected = false;

            // If no item has this index, FirstOrDefault returns null and the next line throws.
            var selectedItem = _menuViewModel.ItemsMenu.Where(x => x.Index == indexItemMenu).FirstOrDefault();

            // CreateInstance needs a public parameterless constructor, and each tap builds a fresh
            // page.
            Detail = new NavigationPage((Page)System.Activator.CreateInstance(selectedItem.TargetType));

            IsPresented = false;

            selectedItem.Selected = true;
        }
    }
}
