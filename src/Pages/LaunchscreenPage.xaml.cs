/*
 * Plays the logo animation once a "LaunchscreenPageLoaded" message arrives, then, when it
 * finishes, picks the root page: onboarding on first launch, login when no bearer token is stored,
 * otherwise the menu. The constructor calls BLEService.GetInstance() early only in that last case.
 */
using System;
using Lottie.Forms;
using Quavefen.Pages.LoginPages;
using Quavefen.Pages.OnBoardingPages;
using Quavefen.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.Pages
{
    public partial class LaunchscreenPage : ContentPage
    {
        public LaunchscreenPage()
        {
            InitializeComponent();

            if (!VersionTracking.IsFirstLaunchEver &&
                !string.IsNullOrEmpty(Preferences.Get("bearerToken", string.Empty)))
            {
                // Start BLE Service
                BLEService.GetInstance();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Playback starts only when this message is sent, not on appearance itself, and any
            // exception from PlayAnimation is ignored.
            MessagingCenter.Subscribe<object>(new object(), "LaunchscreenPageLoaded", (sender) =>
            {
                try
                {
                    logoAnimation.PlayAnimation();

                }
                catch (Exception)
                {

                }

            });
        }

        void OnFinishedAnimation(object sender, EventArgs e)
        {
            // MainPage is replaced on the main thread, whatever thread raised the event.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (VersionTracking.IsFirstLaunchEver)
                {
                    // Clearing every preference also removes any bearer token, so later launches
                    // go to login until one is stored.
                    Preferences.Clear();
                    Application.Current.MainPage = new OnboardingPage();
                }
                else if (string.IsNullOrEmpty(Preferences.Get("bearerToken", string.Empty)))
                {
                    Application.Current.MainPage = new NavigationPage(new LoginPage());
                }
                else
                {
                    Application.Current.MainPage = new MenuPage();
                }
            });

        }
    }
}
