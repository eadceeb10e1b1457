/*
 * Builds the menu entries once in the constructor and wires three commands that open fixed social
 * pages in the system-preferred browser; MenuPage reaches ItemsMenu and the commands through
 * binding.
 */
using Quavefen.Models;
using Quavefen.Pages;
using Quavefen.Pages.DevicesPages;
using Quavefen.Pages.SettingsPages;
using Quavefen.Pages.SonicsPages;
using Quavefen.Resources;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.ViewModels
{
    /// <summary>
    /// Flyout menu: the pages it opens (MenuPage switches the detail page on a tap), the social
    /// links and the app version.
    /// </summary>
    public class MenuViewModel : BaseViewModel
    {
        private const string urlInstagram = "https://example.com/instagram";
        private const string urlTwitter = "https://example.com/twitter";
        private const string urlYoutube = "https://example.com/youtube";

        /// <summary>
        /// Filled once by InitItemsMenu; the property never gets a new collection, so a binding to
        /// it never needs refreshing.
        /// </summary>
        public ObservableCollection<ItemMenuModel> ItemsMenu { get; } = new ObservableCollection<ItemMenuModel>();

        public ICommand InstagramBtnCommand { get; }

        public ICommand TwitterBtnCommand { get; }

        public ICommand YoutubeBtnCommand { get; }

        /// <summary>
        /// Read from the installed package each time it is bound; no change is raised for it, since
        /// the value stays fixed while the app runs.
        /// </summary>
        public string AppVersion => AppInfo.VersionString;

        public MenuViewModel()
        {
            InitItemsMenu();
            // Each lambda awaits Browser.OpenAsync, so executing the command returns before the
            // browser has opened.
            InstagramBtnCommand = new Command(async () => await Browser.OpenAsync(urlInstagram, BrowserLaunchMode.SystemPreferred));
            TwitterBtnCommand = new Command(async () => await Browser.OpenAsync(urlTwitter, BrowserLaunchMode.SystemPreferred));
            YoutubeBtnCommand = new Command(async () => await Browser.OpenAsync(urlYoutube, BrowserLaunchMode.SystemPreferred));
        }

        /// <summary>
        /// Each TargetType needs a public parameterless constructor. Home starts selected, because
        /// MenuPage shows it first.
        /// </summary>
        private void InitItemsMenu()
        {
            // Index matches the item's position in ItemsMenu, 0 to 4, and the entries appear in
            // the order they are added.
            ItemsMenu.Add(new ItemMenuModel() { Index = 0, MenuName = AppResources.HomePageTitle, TargetType = typeof(HomePage), Selected = true });
            ItemsMenu.Add(new ItemMenuModel() { Index = 1, MenuName = AppResources.DevicesPageTitle, TargetType = typeof(DevicesPage) });
            ItemsMenu.Add(new ItemMenuModel() { Index = 2, MenuName = AppResources.SonicsPageTitle, TargetType = typeof(SonicsPage) });
            ItemsMenu.Add(new ItemMenuModel() { Index = 3, MenuName = AppResources.StatisticsPageTitle, TargetType = typeof(StatisticsPage) });
            ItemsMenu.Add(new ItemMenuModel() { Index = 4, MenuName = AppResources.SettingsPageTitle, TargetType = typeof(SettingsPage) });
        }
    }
}
