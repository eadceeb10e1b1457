/*
 * Launches the app three times with different flags and checks which first page each launch
 * reaches and what kind of main page holds it.
 */
using Quavefen.Pages;
using Quavefen.Pages.LoginPages;
using Quavefen.Pages.OnBoardingPages;
using Xamarin.Forms;

namespace Quavefen.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void LaunchRoutesByInstallAndToken()
        {
            AppHarness.Launch(freshInstall: true);
            AppHarness.WaitFor<OnboardingPage>();

            AppHarness.Launch();
            AppHarness.WaitFor<LoginPage>();
            Assert.IsType<NavigationPage>(Application.Current.MainPage);

            AppHarness.Launch(loggedIn: true);
            AppHarness.WaitFor<HomePage>();
            Assert.IsType<MenuPage>(Application.Current.MainPage);
        }
    }
}
