/*
 * Hosts a web view page built from a title and url, showing a loading spinner while each page load
 * is in progress.
 */
using Quavefen.ViewModels.ProfileModels;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages.SettingsPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsWebViewPage : ContentPage
    {
        public SettingsWebViewPage(string title,string url)
        {
            InitializeComponent();
            BindingContext = new SettingsWebViewModel(Navigation,title,url);
        }

        /// <summary>
        /// Shows the loader and starts its spinner when a load begins; WebviewNavigated undoes
        /// both.
        /// </summary>
        void WebviewNavigating(object sender, WebNavigatingEventArgs e)
        {
            stacklayoutLoader.IsVisible = true;
            loaderWebView.IsRunning = true;
        }

        /// <summary>
        /// e.Result is ignored, so the loader hides after any load result, including failure or
        /// cancel.
        /// </summary>
        void WebviewNavigated(object sender, WebNavigatedEventArgs e)
        {
            stacklayoutLoader.IsVisible = false;
            loaderWebView.IsRunning = false;
        }
    }
}
