using System;
using System.Linq;
using Quavefen.Controls;
using Quavefen.ViewModels;
using Quavefen.ViewModels.SettingsModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Quavefen.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatisticsPage : ContentPage
    {
        private StatisticsViewModel _statisticsViewModel;

        public StatisticsPage()
        {
            InitializeComponent();

            _statisticsViewModel = new StatisticsViewModel();
            BindingContext = _statisticsViewModel;

            InitSegmentedBarControlFiltersDBDeviceModels();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Made on every appearing, as OnDisappearing drops them.
            // The sonics list is set here in code rather than bound in XAML, so it refreshes only
            // when this message arrives.
            MessagingCenter.Subscribe<StatisticsViewModel>(this, "sonicsListChanged", (StatisticsViewModel sender) =>
            {
                if (_statisticsViewModel.Sonics != null)
                    BindableLayout.SetItemsSource(sonicsList, _statisticsViewModel.Sonics);
            });

            MessagingCenter.Subscribe<StatisticsViewModel>(this, "timePeriodChanged", (StatisticsViewModel sender) =>
            {
                InitSegmentedBarControlFiltersDBDeviceModels();
            });

            MessagingCenter.Subscribe<SettingsViewModel>(this, "logoutClicked", (SettingsViewModel sender) =>
            {
                UnsubscribeMessagingCenter();
            });
        }

        private void InitSegmentedBarControlFiltersDBDeviceModels()
        {
            // Clearing ItemsSource first forces the bar to rebuild even when the new list is the
            // same instance as the old one.
            segmentedBarControlDBDeviceModels.ItemsSource = null;

            segmentedBarControlDBDeviceModels.ItemsSource = _statisticsViewModel.InitEventsForTimePeriod();

            // With no devices for the period, the current filter and data are left untouched, so
            // the empty state depends on the view model.
            if (segmentedBarControlDBDeviceModels.ItemsSource.Count > 0)
            {
                // Selects the first device so InitData loads statistics for a concrete device
                // after every period change.
                _statisticsViewModel.CurrentDeviceFilter = _statisticsViewModel.FiltersDBDeviceModels.FirstOrDefault();
                _statisticsViewModel.InitData();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Subscriptions are dropped on disappearing, so messages sent while the page is hidden
            // are not handled by it; OnAppearing makes them again.
            UnsubscribeMessagingCenter();
        }

        /// <summary>
        /// Unsubscribe MessagingCenter.
        /// </summary>
        private void UnsubscribeMessagingCenter()
        {
            MessagingCenter.Unsubscribe<StatisticsViewModel>(this, "sonicsListChanged");
            MessagingCenter.Unsubscribe<StatisticsViewModel>(this, "timePeriodChanged");
            MessagingCenter.Unsubscribe<SettingsViewModel>(this, "logoutClicked");
        }
    }
}
