/*
 * Code-behind for a Xamarin.Forms page that binds to a view model given this page's Navigation,
 * and opens the app's flyout menu when the menu button is clicked.
 */
using System;
using Quavefen.Extensions;
using Quavefen.ViewModels.SonicsModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.SonicsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SonicsPage : ContentPage
    {
        public SonicsPage()
        {
            InitializeComponent();
            BindingContext = new SonicsViewModel(Navigation);
        }

        void MenuBtnClicked(object sender, EventArgs e)
        {
            // Does nothing unless the app's root page is a FlyoutPage; setting IsPresented slides
            // out its flyout pane.
            if (Application.Current.MainPage is FlyoutPage MenuView)
                MenuView.IsPresented = true;
        }
    }
}
