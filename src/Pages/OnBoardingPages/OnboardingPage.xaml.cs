using System;
using System.Collections.Generic;
using Quavefen.Models;
using Quavefen.Pages.LoginPages;
using Quavefen.Resources;
using Xamarin.Forms;

namespace Quavefen.Pages.OnBoardingPages
{
    /// <summary>
    /// First-launch introduction: one item at a time, Next moves on, and Skip or the last item's
    /// button opens the login page.
    /// </summary>
    public partial class OnboardingPage : ContentPage
    {
        private List<OnboardingModel> _items;
        private int _position;

        public OnboardingPage()
        {
            InitializeComponent();
            _items = new List<OnboardingModel>()
            {
                new OnboardingModel() { ImageName = "onboarding1.png", Title = AppResources.OnboardingTitle1, Content = AppResources.OnboardingContent1 },
                new OnboardingModel() { ImageName = "onboarding2.png", Title = AppResources.OnboardingTitle2, Content = AppResources.OnboardingContent2 },
                new OnboardingModel() { ImageName = "onboarding3.png", Title = AppResources.OnboardingTitle3, Content = AppResources.OnboardingContent3 }
            };
            indicatorView.ItemsSource = _items;
            ShowItem();
        }

        /// <summary>
        /// Shows the item at _position; on the last one Skip hides and Next becomes Get started.
        /// </summary>
        private void ShowItem()
        {
            bool isLast = _position == _items.Count - 1;
            itemLayout.BindingContext = _items[_position];
            indicatorView.Position = _position;
            skipButton.IsVisible = !isLast;
            nextButton.Text = isLast ? AppResources.GetStartedBtn : AppResources.NextBtn;
        }

        #region Events
        private void NextClicked(object sender, EventArgs e)
        {
            if (_position < _items.Count - 1)
            {
                _position++;
                ShowItem();
            }
            else
            {
                SkipClicked(sender, e);
            }
        }

        private void SkipClicked(object sender, EventArgs e)
        {
            // Same page as the launch screen opens for a user without a token.
            Application.Current.MainPage = new NavigationPage(new LoginPage());
        }
        #endregion
    }
}
