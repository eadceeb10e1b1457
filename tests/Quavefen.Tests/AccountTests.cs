/*
 * Drives the account and navigation screens end to end: each test launches the app through
 * AppHarness, waits for a page on top, acts on elements by the text or image file they show,
 * answers dialogs and checks view models, preferences and the back-end store. Tap finds its target
 * with All and Shown, then climbs to the nearest ancestor that reacts to taps. Printed captures
 * console output, which is where browser and system-settings calls show up. The store lives across
 * tests, so a test that changes a user sets it back.
 */
using System.Reflection;
using System.Windows.Input;
using Quavefen.Pages;
using Quavefen.Pages.DevicesPages;
using Quavefen.Pages.LoginPages;
using Quavefen.Pages.OnBoardingPages;
using Quavefen.Pages.SettingsPages;
using Quavefen.Pages.SonicsPages;
using Quavefen.Services;
using Quavefen.ViewModels;
using Quavefen.ViewModels.LoginModels;
using Xamarin.Essentials;
using Xamarin.Forms;
using R = Quavefen.Resources.AppResources;

namespace Quavefen.Tests
{
    public class AccountTests
    {

        [Fact]
        public void OnboardingShowsItsItemsThenLogin()
        {
            // Deleting the version-tracking file makes this a first launch, which is when
            // onboarding is expected.
            AppHarness.Launch(freshInstall: true);
            var page = AppHarness.WaitFor<OnboardingPage>();
            var titles = new List<string>();
            // Each title is read before its press, so the list holds the three items in order; the
            // last press leads to login.
            foreach (var button in new[] { R.NextBtn, R.NextBtn, R.GetStartedBtn })
            {
                titles.Add(All(page.FindByName<StackLayout>("itemLayout")).OfType<Label>().First().Text);
                Tap(page, button);
            }
            Assert.Equal(new[] { R.OnboardingTitle1, R.OnboardingTitle2, R.OnboardingTitle3 }, titles);
            AppHarness.WaitFor<LoginPage>();
        }

        [Fact]
        public void LogInStoresTokenRegistersPushAndOpensMenu()
        {
            // Preferences are cleared at launch, so without logging in the app opens on the login
            // page.
            var page = Launch<LoginPage>();
            var password = page.FindByName<Entry>("passwordEntry");
            Assert.Contains(Constants.urlCreateAccount, Printed(() => Tap(page, R.CreateAccountBtn)));
            ((LoginViewModel)page.BindingContext).UserForm.Email.Value = "user@example.com";
            password.Text = "password1";
            Tap(page, "ic_eye_hide.svg");
            Assert.False(password.IsPassword);
            Tap(page, "ic_eye.svg");
            Assert.True(password.IsPassword);
            // Emptied so the check below sees only this login's push registration.
            AppHarness.Store.PushDevices.Clear();
            Tap(page, R.LoginBtn);
            AppHarness.WaitFor<HomePage>();
            // The saved bearer token must be one the store issued for user 1.
            Assert.Equal(1, AppHarness.Store.Tokens[Preferences.Get("bearerToken", "")].UserId);
            Assert.Equal("1", Preferences.Get("userID", ""));
            Assert.Equal(1, AppHarness.Store.PushDevices[App.FirebaseToken].UserID);
        }

        [Fact]
        public void EmptyFieldsAndWrongAnswersShowTheirErrors()
        {
            var login = Launch<LoginPage>();
            var form = ((LoginViewModel)login.BindingContext).UserForm;
            Tap(login, R.LoginBtn);
            // Empty fields fail validation before any loading dialog appears.
            Assert.True(form.Email.IsNotValid && form.Password.IsNotValid && AppHarness.Dialogs.Loading == null);
            Assert.Equal(R.EmailEmptyPlaceholder, form.Email.NotValidMessageError);
            (form.Email.Value, form.Password.Value) = ("user@example.com", "wrong");
            Tap(login, R.LoginBtn);
            // Answer checks the text against the dialog's title and message, then presses the
            // button.
            AppHarness.Answer("Incorrect email or password.", R.AlertErrorButtonConfirm);
            Assert.Equal("", Preferences.Get("bearerToken", ""));

            Tap(login, R.ForgotPasswordBtn);
            var forgot = AppHarness.WaitFor<ForgotPasswordPage>();
            Tap(forgot, R.SendBtn);
            Assert.True(((ForgotPasswordViewModel)forgot.BindingContext).UserForm.Email.IsNotValid);
            All(forgot).OfType<Entry>().Single().Text = "nobody@example.com";
            Tap(forgot, R.SendBtn);
            AppHarness.Answer("No account uses this email address.", R.AlertErrorButtonConfirm);
        }

        [Fact]
        public void ResetPasswordWithMailedCodeThenLogIn()
        {
            var login = Launch<LoginPage>();
            Tap(login, R.ForgotPasswordBtn);
            var forgot = AppHarness.WaitFor<ForgotPasswordPage>();
            All(forgot).OfType<Entry>().Single().Text = "other@example.com";
            Tap(forgot, R.SendBtn);
            var otp = AppHarness.WaitFor<OTPPage>();
            var vm = (OTPViewModel)otp.BindingContext;
            Assert.Contains(vm.ResetPasswordForm.RequestID, AppHarness.Store.PasswordResets.Keys);
            var editor = All(otp).OfType<Editor>().Single();
            // A 3-character code with no new password yet: validating marks the code box with the
            // empty-border colour and the password as not valid.
            editor.Text = "123";
            Tap(otp, R.ValidateBtn);
            Assert.Equal(Application.Current.Resources["EntryEmptyBorderColor"], vm.BackgroundColorBoxView);
            Assert.True(vm.ResetPasswordForm.Password.IsNotValid);
            // The code the store issued for this address; the editor's binding carries it into the
            // view model.
            editor.Text = AppHarness.Store.LatestResetCode("other@example.com");
            Assert.Equal(editor.Text, vm.EditorText);
            otp.FindByName<Entry>("passwordEntry").Text = "newpass3";
            // The finally sets the changed password back to password2 even if a step fails, since
            // the store lives for the whole process.
            try
            {
                Tap(otp, R.ValidateBtn);
                AppHarness.Answer(R.AlertSuccessResetPassword, R.AlertSuccessButtonConfirm);
                Assert.Same(login, AppHarness.WaitFor<LoginPage>());
                var form = ((LoginViewModel)login.BindingContext).UserForm;
                (form.Email.Value, form.Password.Value) = ("other@example.com", "newpass3");
                Tap(login, R.LoginBtn);
                AppHarness.WaitFor<HomePage>();
            }
            finally
            {
                AppHarness.Store.Users.Single(u => u.Email == "other@example.com").Password = "password2";
            }
        }

        [Fact]
        public void MenuOpensEachPageAndItsLinks()
        {
            Launch<HomePage>(loggedIn: true);
            var menu = (MenuPage)Application.Current.MainPage;
            var items = ((MenuViewModel)menu.BindingContext).ItemsMenu;
            foreach (var type in new[] { typeof(SettingsPage), typeof(StatisticsPage), typeof(SonicsPage), typeof(DevicesPage), typeof(HomePage) })
            {
                // Tapping an item's name must show its page in the detail, make it the only
                // selected item and close the flyout; the page's menu icon then opens the flyout
                // again.
                Tap(menu.Flyout, items.Single(i => i.TargetType == type).MenuName);
                var page = ((NavigationPage)menu.Detail).CurrentPage;
                Assert.IsType(type, page);
                Assert.Equal(type, items.Single(i => i.Selected).TargetType);
                Assert.False(menu.IsPresented);
                Tap(page, "menu.svg");
                Assert.True(menu.IsPresented);
            }
            // Three distinct https browser lines mean the three icons opened three different
            // links.
            var links = Printed(() => new[] { "instagram.svg", "twitter.svg", "youtube.svg" }.ToList().ForEach(i => Tap(menu.Flyout, i)));
            Assert.Equal(3, links.Split('\n').Where(l => l.StartsWith("[browser] https://")).Distinct().Count());
            Assert.Contains(All(menu.Flyout), e => Shown(e) == AppInfo.VersionString);
        }

        [Fact]
        public void SettingsOpenAppSettingsAndWebPages()
        {
            Launch<HomePage>(loggedIn: true);
            ((MenuPage)Application.Current.MainPage).Detail = new NavigationPage(new SettingsPage());
            var settings = AppHarness.WaitFor<SettingsPage>();
            // The first item opens the system app settings, which write a line to the console.
            Assert.Contains("app settings opened", Printed(() => Tap(settings, R.SettingsItemModel1)));
            foreach (var (title, url) in new[] { (R.SettingsItemModel2, Constants.urlHelpCenter), (R.SettingsItemModel3, Constants.urlPrivacyPolicy), (R.SettingsItemModel4, Constants.urlTermsAndConditions) })
            {
                Tap(settings, title);
                var web = AppHarness.WaitFor<SettingsWebViewPage>();
                // Each item opens a web page with the matching URL and title; its loader must stop
                // within the pump's 10 seconds, and the back arrow returns to settings.
                Assert.Equal(url, ((UrlWebViewSource)All(web).OfType<WebView>().Single().Source).Url);
                Assert.Contains(All(web), e => Shown(e) == title);
                Assert.True(AppHarness.Pump(() => !web.FindByName<ActivityIndicator>("loaderWebView").IsRunning));
                Tap(web, "arrow_left.svg");
                AppHarness.WaitFor<SettingsPage>();
            }
        }

        [Fact]
        public void LogOutOnlyOnConfirm()
        {
            Launch<HomePage>(loggedIn: true);
            // BleService reads BLEService's private static instance field; a logged-in launch has
            // one running.
            var (menu, ble) = (Application.Current.MainPage, AppHarness.BleService.GetValue(null));
            Assert.NotNull(ble);
            ((MenuPage)menu).Detail = new NavigationPage(new SettingsPage());
            var settings = AppHarness.WaitFor<SettingsPage>();
            Tap(settings, R.LogoutBtn);
            // After declining, the main thread runs a full second on a condition that never holds,
            // which gives any logout work time to happen; nothing may change.
            AppHarness.Answer(R.AlertLogout, R.AlertLogoutFalse);
            AppHarness.Pump(() => false, 1);
            Assert.Same(menu, Application.Current.MainPage);
            Assert.Same(ble, AppHarness.BleService.GetValue(null));
            Tap(settings, R.LogoutBtn);
            AppHarness.Answer(R.AlertLogout, R.AlertLogoutTrue);
            AppHarness.WaitFor<LoginPage>();
            Assert.Null(AppHarness.BleService.GetValue(null));
            // Joining both values checks in one assertion that both are empty.
            Assert.Equal("", Preferences.Get("bearerToken", "") + Preferences.Get("userID", ""));
        }

        /// <summary>Launches the app installed before (a process's first launch is a fresh install) and waits for T.</summary>
        static T Launch<T>(bool loggedIn = false) where T : Page
        {
            AppHarness.Launch(loggedIn: loggedIn);
            return AppHarness.WaitFor<T>();
        }

        /// <summary>
        /// Pre-order walk without the root: each child comes before its own descendants, e.g.
        /// children A (holding A1) and B give A, A1, B.
        /// </summary>
        static IEnumerable<Element> All(Element e) => e.LogicalChildren.SelectMany(c => All(c).Prepend(c));

        /// <summary>
        /// Only the element's own IsVisible is checked, not its parents'; images show their file
        /// name, which is how icons are matched.
        /// </summary>
        static string Shown(Element e) => e is VisualElement { IsVisible: false } ? null : e switch { Label l => l.Text, Button b => b.Text, Image { Source: FileImageSource f } => f.File, _ => null };

        /// <summary>Taps the button, or the view with a tap command or gesture, around what shows this text or image.</summary>
        static void Tap(Element root, string text)
        {
            // OrderBy is stable and puts Buttons first, so a button wins over a label with the
            // same text; First throws when nothing shows the text, and the loop then climbs
            // parents until one reacts.
            for (var e = All(root).OrderBy(x => x is Button ? 0 : 1).First(x => Shown(x) == text); ; e = e.Parent)
            {
                // Each element is tried as a button, then for a XamEffects tap command, then for
                // its first tap gesture recognizer; the first one that reacts is the only one
                // tapped.
                if (e is Button b)
                    ((IButtonController)b).SendClicked();
                else if (e.GetValue(XamEffects.Commands.TapProperty) is ICommand c)
                    c.Execute(null);
                else if ((e as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer t)
                    t.SendTapped((View)e);
                else
                    continue;
                return;
            }
        }

        static string Printed(Action action)
        {
            var (output, printed) = (Console.Out, new StringWriter());
            // The finally restores the old writer even when the action throws, so later output
            // does not go into this StringWriter.
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
            }
            return printed.ToString();
        }
    }
}
