/*
 * Drives a statistics screen that charts a user's consumption events over the last week, month or
 * year and lists the sonics used in that period. The filter, device and sonic-selection commands
 * each update their own state, then call InitEventsForTimePeriod followed by InitData. InitData
 * rebuilds the bar chart through InitChart and CreateEntry, and the side list through InitSonics.
 * InitEventsForTimePeriod fills the shared event list, the sonic ID list and the device list.
 * InitChart adds more sonic IDs, and InitSonics reads both lists. The period command only stores
 * the choice and broadcasts "timePeriodChanged" over MessagingCenter; InitData broadcasts
 * "sonicsListChanged" when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microcharts;
using Quavefen.Helpers;
using Quavefen.Models;
using Quavefen.Resources;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;
using Acr.UserDialogs;
using System.Windows.Input;

namespace Quavefen.ViewModels
{
    public class StatisticsViewModel : BaseViewModel
    {
        #region Fields
        private List<string> filters;
        private List<string> filtersDBDeviceModels;
        private List<DBSonicModel> sonics;
        private Chart chartStatistics;
        private string currentFilter;
        private string currentDeviceFilter;
        /// <summary>
        /// IDs of sonics seen in the period. InitEventsForTimePeriod clears and fills it, InitChart
        /// adds to it, and InitSonics reads it to build Sonics.
        /// </summary>
        private List<string> sonicsUsedInThePeriod;
        private DBSonicModel sonicSelected;
        /// <summary>
        /// Colour of every bar built by CreateEntry. It switches between the app resource colour
        /// and the selected sonic's strength colour.
        /// </summary>
        private Color defaultChartEntryColor;
        private bool _isEventsInDb;
        /// <summary>
        /// Holds "Last week", "Last month" or "Last year". The loading and chart methods compare
        /// against these exact strings, so any other value loads no events and produces an empty
        /// chart.
        /// </summary>
        private string timePeriodSelected;

        /// <summary>
        /// Every event of the user in the period, across all devices. InitSonics narrows it by
        /// sonic and device later.
        /// </summary>
        private List<DBConsumptionEventModel> eventsInTimePeriod;
        private ICommand _menuBtnCommand;
        private ICommand _filtersItemChangedCommand;
        private ICommand _devicesItemChangedCommand;
        private ICommand _sonicSelectedCommand;
        private ICommand _timePeriodFilterCommand;
        #endregion

        #region Bindings
        public List<string> Filters
        {
            get => filters;
            set
            {
                // List equality here is by reference, so only assigning a different list raises a
                // notification. Clear, Add or Insert on the current list do not.
                if (Equals(Filters, value)) return;
                filters = value;
                OnPropertyChanged();
            }
        }

        public List<string> FiltersDBDeviceModels
        {
            get => filtersDBDeviceModels;
            set
            {
                if (Equals(FiltersDBDeviceModels, value)) return;
                filtersDBDeviceModels = value;
                OnPropertyChanged();
            }
        }

        public List<DBSonicModel> Sonics
        {
            get => sonics;
            set
            {
                if (Equals(Sonics, value)) return;
                sonics = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Every database call parses this with int.Parse, so a stored value that is not an integer
        /// makes those calls throw FormatException.
        /// </summary>
        string _userIDPreferences
        {
            get => Preferences.Get("userID", string.Empty);
        }

        public Chart ChartStatistics
        {
            get => chartStatistics;
            set
            {
                if (Equals(chartStatistics, value)) return;
                chartStatistics = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Holds one of the three AppResources filter texts. CreateEntry and InitSonics branch on
        /// it to show a liquid percentage, an inhalation count or seconds.
        /// </summary>
        private string _currentFilter
        {
            get => currentFilter;
            set
            {
                if (string.Equals(currentFilter, value, StringComparison.Ordinal)) return;
                currentFilter = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Serial number of the chosen device, or the SegmentedBarControlDevicesAll text. InitChart
        /// passes it to its queries, and InitSonics skips the serial-number match only for the All
        /// text.
        /// </summary>
        public string CurrentDeviceFilter
        {
            get => currentDeviceFilter;
            set
            {
                if (string.Equals(currentDeviceFilter, value, StringComparison.Ordinal)) return;
                currentDeviceFilter = value;
                OnPropertyChanged();
            }
        }

        private List<string> _sonicsUsedInThePeriod
        {
            get => sonicsUsedInThePeriod;
            set
            {
                if (Equals(_sonicsUsedInThePeriod, value)) return;
                sonicsUsedInThePeriod = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Null when no sonic is selected. A non-null value narrows InitChart's queries to that
        /// SonicID and is highlighted by InitData.
        /// </summary>
        private DBSonicModel _sonicSelected
        {
            get => sonicSelected;
            set
            {
                if (Equals(sonicSelected, value)) return;
                sonicSelected = value;
                OnPropertyChanged();
            }
        }

        public Color DefaultChartEntryColor
        {
            get => defaultChartEntryColor;
            set
            {
                if (defaultChartEntryColor == value) return;
                defaultChartEntryColor = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts true and is recomputed on each InitEventsForTimePeriod call from whether any
        /// device serial number was found.
        /// </summary>
        public bool IsEventsInDb
        {
            get => _isEventsInDb;
            set
            {
                if (_isEventsInDb == value) return;
                _isEventsInDb = value;
                OnPropertyChanged();
            }
        }

        public string TimePeriodSelected
        {
            get => timePeriodSelected;
            set
            {
                if (string.Equals(timePeriodSelected, value, StringComparison.Ordinal)) return;
                timePeriodSelected = value;
                OnPropertyChanged();
            }
        }

        private List<DBConsumptionEventModel> _eventsInTimePeriod
        {
            get => eventsInTimePeriod;
            set
            {
                if (Equals(_eventsInTimePeriod, value)) return;
                eventsInTimePeriod = value;
                OnPropertyChanged();
            }
        }

        public ICommand MenuBtnCommand
        {
            get => _menuBtnCommand;
            set
            {
                if (Equals(_menuBtnCommand, value)) return;
                _menuBtnCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand FiltersItemChangedCommand
        {
            get => _filtersItemChangedCommand;
            set
            {
                if (Equals(_filtersItemChangedCommand, value)) return;
                _filtersItemChangedCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand DevicesItemChangedCommand
        {
            get => _devicesItemChangedCommand;
            set
            {
                if (Equals(_devicesItemChangedCommand, value)) return;
                _devicesItemChangedCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand SonicSelectedCommand
        {
            get => _sonicSelectedCommand;
            set
            {
                if (Equals(_sonicSelectedCommand, value)) return;
                _sonicSelectedCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand TimePeriodFilterCommand
        {
            get => _timePeriodFilterCommand;
            set
            {
                if (Equals(_timePeriodFilterCommand, value)) return;
                _timePeriodFilterCommand = value;
                OnPropertyChanged();
            }
        }
        #endregion

        /// <summary>
        /// Requires Application.Current with a DefaultChartEntryColor resource, or the cast fails.
        /// No events are loaded here, so ChartStatistics stays null until InitData runs.
        /// </summary>
        public StatisticsViewModel()
        {
            filters = new List<string>();
            filtersDBDeviceModels = new List<string>();
            sonics = new List<DBSonicModel>();
            currentFilter = AppResources.SegmentedBarControlFilterLiquid;
            sonicsUsedInThePeriod = new List<string>();
            defaultChartEntryColor = (Color)Application.Current.Resources["DefaultChartEntryColor"];
            _isEventsInDb = true;
            timePeriodSelected = "Last week";
            eventsInTimePeriod = new List<DBConsumptionEventModel>();
            InitMenuBtnCommand();
            InitFiltersItemChangedCommand();
            InitDevicesItemChangedCommand();
            InitSonicSelectedCommand();
            InitTimePeriodFilterCommand();
            InitSegmentedBarControlFilters();
        }

        /// <summary>
        /// Reloads the period's events for the user across all devices, with one query per day (7
        /// or 30 days ending today) or per month (the current month and 11 before it). It refills
        /// _eventsInTimePeriod and _sonicsUsedInThePeriod. It returns the distinct device serial
        /// numbers in first-seen order and republishes them as FiltersDBDeviceModels.
        /// </summary>
        public List<string> InitEventsForTimePeriod()
        {
            // The lists are cleared in place rather than replaced. Since the setters are not called,
            // no change notification fires for them.
            if (_eventsInTimePeriod != null && _eventsInTimePeriod.Count > 0)
            {
                _eventsInTimePeriod.Clear();
            }
            _sonicsUsedInThePeriod.Clear();

            List<string> result = new List<string>();

            if (TimePeriodSelected == "Last week" || TimePeriodSelected == "Last month")
            {
                DateTime[] daysRange = null;

                if (TimePeriodSelected == "Last week")
                {
                    // Starts at today's date at midnight and goes back. Index 0 is today and index
                    // 6 is six days ago, so the week is today plus the six previous days.
                    daysRange = Enumerable.Range(0, 7).Select(i => DateTime.Now.Date.AddDays(-i)).ToArray();
                }
                else if (TimePeriodSelected == "Last month")
                {
                    daysRange = Enumerable.Range(0, 30).Select(i => DateTime.Now.Date.AddDays(-i)).ToArray();
                }

                foreach (var day in daysRange)
                {
                    // The user ID is parsed again for every day's query.
                    foreach (var eventModel in App.Database.GetDBConsumptionEventModelsByTimeUser(day, int.Parse(_userIDPreferences)))
                    {
                        // Each SonicID is added at most once.
                        if (string.IsNullOrEmpty(_sonicsUsedInThePeriod.Where(x => x == eventModel.SonicID).FirstOrDefault()))
                        {
                            _sonicsUsedInThePeriod.Add(eventModel.SonicID);
                        }

                        // Collects distinct device serial numbers in order of first appearance.
                        // They become the device filter choices.
                        if (string.IsNullOrEmpty(result.Where(x => x == eventModel.DeviceSerialNumber).FirstOrDefault()))
                        {
                            result.Add(eventModel.DeviceSerialNumber);
                        }

                        _eventsInTimePeriod.Add(eventModel);
                    }
                }
            }
            else if (TimePeriodSelected == "Last year")
            {
                // AddMonths keeps today's day of month, clamped in shorter months (the 31st
                // becomes the 30th in a 30-day month). The month query receives that date for each
                // month.
                foreach (var month in Enumerable.Range(0, 12).Select(i => DateTime.Now.Date.AddMonths(-i)).ToArray())
                {
                    foreach (var eventModel in App.Database.GetDBConsumptionEventModelsByMonthUser(month, int.Parse(_userIDPreferences)))
                    {
                        if (string.IsNullOrEmpty(_sonicsUsedInThePeriod.Where(x => x == eventModel.SonicID).FirstOrDefault()))
                        {
                            _sonicsUsedInThePeriod.Add(eventModel.SonicID);
                        }

                        if (string.IsNullOrEmpty(result.Where(x => x == eventModel.DeviceSerialNumber).FirstOrDefault()))
                        {
                            result.Add(eventModel.DeviceSerialNumber);
                        }

                        _eventsInTimePeriod.Add(eventModel);
                    }
                }
            }

            if (result.Count > 0)
            {
                IsEventsInDb = true;
            }
            else
            {
                IsEventsInDb = false;
            }

            // This is a fresh list instance, so the setter's reference check passes and raises a
            // notification.
            FiltersDBDeviceModels = result;

            // The insert changes the same list that is returned. With two devices the caller gets
            // three entries: the All text, then both serial numbers. With one device no All entry
            // is added.
            if (FiltersDBDeviceModels.Count() > 1)
            {
                FiltersDBDeviceModels.Insert(0, AppResources.SegmentedBarControlDevicesAll);
            }

            return result;
        }

        /// <summary>
        /// Fills Filters in place with the three segment texts, liquid first, which matches the
        /// constructor's default _currentFilter. No notification fires because the list instance
        /// stays the same.
        /// </summary>
        public void InitSegmentedBarControlFilters()
        {
            if (Filters.Count > 0)
            {
                Filters.Clear();
            }

            Filters.Add(AppResources.SegmentedBarControlFilterLiquid);
            Filters.Add(AppResources.SegmentedBarControlFilterPuff);
            Filters.Add(AppResources.SegmentedBarControlFilterDuration);
        }

        /// <summary>
        /// Tapping the selected sonic again clears the selection; tapping another sonic selects it.
        /// The bar colour is set before the reload because CreateEntry reads DefaultChartEntryColor
        /// while InitData rebuilds the chart.
        /// </summary>
        private void InitSonicSelectedCommand()
        {
            SonicSelectedCommand = new Command<DBSonicModel>((DBSonicModel dbSonicModel) =>
            {
                if (_sonicSelected != null && _sonicSelected.SonicID == dbSonicModel.SonicID)  // Already selected
                {
                    _sonicSelected = null;
                    DefaultChartEntryColor = (Color)Application.Current.Resources["DefaultChartEntryColor"];
                }
                else  // Not selected
                {
                    _sonicSelected = dbSonicModel;
                    DefaultChartEntryColor = dbSonicModel.Strength.LabelPlainColor;
                }

                InitEventsForTimePeriod();
                InitData();
            });
        }

        private void InitMenuBtnCommand()
        {
            // Setting false first makes the true assignment a change from false, even when the
            // flyout is already shown. MainPage must be a FlyoutPage, or the cast throws
            // InvalidCastException.
            MenuBtnCommand = new Command(() =>
            {
                ((FlyoutPage)Application.Current.MainPage).IsPresented = false;

                ((FlyoutPage)Application.Current.MainPage).IsPresented = true;
            });
        }

        private void InitFiltersItemChangedCommand()
        {
            // Repeated taps on the active segment are ignored. A new filter triggers a full reload
            // because both the bar values and the sonic list texts depend on it.
            FiltersItemChangedCommand = new Command<string>((string filter) =>
            {
                if (_currentFilter != filter)
                {
                    _currentFilter = filter;

                    InitEventsForTimePeriod();
                    InitData();
                }
            });
        }

        private void InitDevicesItemChangedCommand()
        {
            // Same pattern as the filter command. The device value reaches the per-bucket queries
            // in InitChart and the event matching in InitSonics.
            DevicesItemChangedCommand = new Command<string>((string deviceFilter) =>
            {
                if (CurrentDeviceFilter != deviceFilter)
                {
                    CurrentDeviceFilter = deviceFilter;

                    InitEventsForTimePeriod();
                    InitData();
                }
            });
        }

        private void InitTimePeriodFilterCommand()
        {
            // The choice strings must equal the period literals tested elsewhere. The command does
            // not reload data itself; it stores the choice and sends "timePeriodChanged" so a
            // subscriber can start the reload. A default CancellationToken never cancels, so the
            // sheet waits for a choice or Cancel.
            TimePeriodFilterCommand = new Command(async () =>
            {
                var choices = new[] { "Last week", "Last month", "Last year" }; 
                var result = await UserDialogs.Instance.ActionSheetAsync("Time period", "Cancel", null, cancelToken: new System.Threading.CancellationToken(), choices);

                // The cancel button returns its own text "Cancel". A null or empty result is
                // skipped as well, leaving the period unchanged.
                if (!string.IsNullOrEmpty(result) && result != "Cancel")
                {
                    TimePeriodSelected = result;

                    MessagingCenter.Send(this, "timePeriodChanged");
                }
            });
        }

        /// <summary>
        /// Being async void, callers carry on once the 500 ms delay starts and cannot observe
        /// exceptions. The chart is built before InitSonics because InitChart adds sonic IDs that
        /// InitSonics reads. The loading overlay stays up through the delay, and listeners get
        /// "sonicsListChanged" before it hides.
        /// </summary>
        public async void InitData()
        {
            UserDialogs.Instance.ShowLoading(AppResources.Loading);

            ChartStatistics = InitChart();

            Sonics = InitSonics();

            if (_sonicSelected != null)
            {
                // Matched by SonicID rather than by reference, since Sonics now holds the models
                // just returned by InitSonics.
                var item = Sonics.Find(x => x.SonicID == _sonicSelected.SonicID);

                // The highlight is the sonic's strength colour at 0.2 alpha.
                item.BackgroundColorItemSelected = new Color(item.Strength.LabelPlainColor.R, item.Strength.LabelPlainColor.G, item.Strength.LabelPlainColor.B, 0.2);
            }

            await Task.Delay(500);

            MessagingCenter.Send(this, "sonicsListChanged");

            UserDialogs.Instance.HideLoading();
        }

        /// <summary>
        /// Builds one bar per day (7 or 30) or per month (12), each bucket queried with the device
        /// filter, the user, and the selected SonicID when one is set. Sonic IDs found here are
        /// added to _sonicsUsedInThePeriod, so they also reach InitSonics.
        /// </summary>
        public BarChart InitChart()
        {
            var entries = new List<ChartEntry>();
            Orientation valueLabelOrientation;

            if (TimePeriodSelected == "Last week" || TimePeriodSelected == "Last month")
            {
                DateTime[] daysRange = null;

                if (TimePeriodSelected == "Last week")
                {
                    daysRange = Enumerable.Range(0, 7).Select(i => DateTime.Now.Date.AddDays(-i)).ToArray();
                }
                else if (TimePeriodSelected == "Last month")
                {
                    daysRange = Enumerable.Range(0, 30).Select(i => DateTime.Now.Date.AddDays(-i)).ToArray();
                }

                // Puts the oldest bucket on the left. For example, if today is Wednesday, the week
                // reads Thursday through Wednesday.
                Array.Reverse(daysRange);

                foreach (var day in daysRange)
                {
                    var daysEvents = new List<DBConsumptionEventModel>();

                    if (_sonicSelected != null)
                    {
                        daysEvents = App.Database.GetDBConsumptionEventModelsByTimeDeviceSerialNumberUserSonic(day, CurrentDeviceFilter, int.Parse(_userIDPreferences), _sonicSelected.SonicID);
                    }
                    else
                    {
                        daysEvents = App.Database.GetDBConsumptionEventModelsByTimeDeviceSerialNumberUser(day, CurrentDeviceFilter, int.Parse(_userIDPreferences));
                    }

                    foreach (var eventModel in daysEvents)
                    {
                        if (string.IsNullOrEmpty(_sonicsUsedInThePeriod.Where(x => x == eventModel.SonicID).FirstOrDefault()))
                        {
                            _sonicsUsedInThePeriod.Add(eventModel.SonicID);
                        }
                    }

                    entries.Add(CreateEntry(daysEvents, day));
                }
            }
            else if (TimePeriodSelected == "Last year")
            {
                var monthsRange = Enumerable.Range(0, 12).Select(i => DateTime.Now.Date.AddMonths(-i)).ToArray();

                Array.Reverse(monthsRange);

                foreach (var month in monthsRange)
                {
                    var monthEvents = new List<DBConsumptionEventModel>();

                    if (_sonicSelected != null)
                    {
                        monthEvents = App.Database.GetDBConsumptionEventModelsByMonthDeviceSerialNumberUserSonic(month, CurrentDeviceFilter, int.Parse(_userIDPreferences), _sonicSelected.SonicID);
                    }
                    else
                    {
                        monthEvents = App.Database.GetDBConsumptionEventModelsByMonthDeviceSerialNumberUser(month, CurrentDeviceFilter, int.Parse(_userIDPreferences));
                    }

                    foreach (var eventModel in monthEvents)
                    {
                        if (string.IsNullOrEmpty(_sonicsUsedInThePeriod.Where(x => x == eventModel.SonicID).FirstOrDefault()))
                        {
                            _sonicsUsedInThePeriod.Add(eventModel.SonicID);
                        }
                    }

                    entries.Add(CreateEntry(monthEvents, month));
                }
            }


            // Thirty bars leave little width, so month value labels are drawn vertically; week and
            // year labels stay horizontal.
            if (TimePeriodSelected == "Last month")
            {
                valueLabelOrientation = Orientation.Vertical;
            }
            else
            {
                valueLabelOrientation = Orientation.Horizontal;
            }

            // "#00FFFFFF" has zero alpha, which makes the background transparent. The label colour
            // converts the Xamarin resource colour to hex for SkiaSharp.
            return new BarChart()
            {               
                Entries = entries,
                BackgroundColor = SKColor.Parse("#00FFFFFF"),
                LabelOrientation = Orientation.Horizontal,
                ValueLabelOrientation = valueLabelOrientation,
                LabelTextSize = 25f,
                LabelColor = SKColor.Parse(((Color)Application.Current.Resources["ChartLabelTextColor"]).ToHex())
            };
        }

        /// <summary>
        /// Turns one bucket's events into a bar coloured with DefaultChartEntryColor, whose value
        /// and value label depend on _currentFilter. Returns null when _currentFilter matches none
        /// of the three filter texts.
        /// </summary>
        ChartEntry CreateEntry(List<DBConsumptionEventModel> events, DateTime dateTime)
        {
            SKColor entryColor = SKColor.Parse(DefaultChartEntryColor.ToHex());
            string entryLabel = null;

            if (TimePeriodSelected == "Last week" || TimePeriodSelected == "Last month")
            {
                // The label is the first letter, uppercased, of the current culture's abbreviated
                // day or month name; for example "Mon" gives "M".
                entryLabel = dateTime.ToString("ddd").Substring(0,1).ToUpper();
            }
            else if (TimePeriodSelected == "Last year")
            {
                entryLabel = dateTime.ToString("MMM").Substring(0, 1).ToUpper();
            }

            if (_currentFilter == AppResources.SegmentedBarControlFilterLiquid)
            {
                // Liquid is the total duration as a percentage of Constants.sonicDurationMax;
                // durations adding up to half of it give 50. The bar keeps the raw value, while
                // the label goes through LimitToRange with bounds 0 and 100.
                double eventsDuration = events.Sum(item => item.Duration) * 100 / Constants.sonicDurationMax;

                return new ChartEntry(Convert.ToInt32(eventsDuration))
                {
                    ValueLabel = UtilHelper.LimitToRange(Convert.ToInt32(eventsDuration), 0, 100).ToString(),
                    Label = entryLabel,
                    Color = entryColor,
                    ValueLabelColor = SKColor.Parse(((Color)Application.Current.Resources["ChartLabelTextColor"]).ToHex()),
                };
            }

            if (_currentFilter == AppResources.SegmentedBarControlFilterPuff)
            {
                // Puff uses the plain event count for both the bar and its label.
                return new ChartEntry(events.Count())
                {
                    ValueLabel = events.Count().ToString(),
                    Label = entryLabel,
                    Color = entryColor,
                    ValueLabelColor = SKColor.Parse(((Color)Application.Current.Resources["ChartLabelTextColor"]).ToHex()),
                };
            }

            if (_currentFilter == AppResources.SegmentedBarControlFilterDuration)
            {
                // Durations are summed as milliseconds. Convert.ToInt32 rounds halves to even, so
                // 2500 ms shows 2 and 3500 ms shows 4.
                TimeSpan timeSpan = TimeSpan.FromMilliseconds(events.Sum(item => item.Duration));

                return new ChartEntry(Convert.ToInt32(timeSpan.TotalSeconds))
                {
                    ValueLabel = Convert.ToInt32(timeSpan.TotalSeconds).ToString(),
                    Label = entryLabel,
                    Color = entryColor,
                    ValueLabelColor = SKColor.Parse(((Color)Application.Current.Resources["ChartLabelTextColor"]).ToHex()),
                };
            }

            return null;
        }

        /// <summary>
        /// Builds the side list from _sonicsUsedInThePeriod. IDs with no stored sonic are skipped,
        /// and the rest are ordered newest StatusDate first. Each row then gets padding, a flavor,
        /// a strength and a summary text for the current filter.
        /// </summary>
        public List<DBSonicModel> InitSonics()
        {
            List<DBSonicModel> dbSonicModels = new List<DBSonicModel>();

            foreach (var item in _sonicsUsedInThePeriod)
            {
                var dbSonicModel = App.Database.GetDBSonicModelBySonicID(item);

                if (dbSonicModel != null)
                {
                    dbSonicModels.Add(dbSonicModel);
                }
            }

            dbSonicModels = dbSonicModels.OrderByDescending(x => x.StatusDate).ToList();

            for (int i = 0; i < dbSonicModels.Count; i++)
            {
                if (i == 0)
                {
                    // Only the first row gets the larger top padding of 25; the others get 12.5.
                    dbSonicModels[i].Padding = new Thickness(15, 25, 15, 12.5);
                }
                else
                {
                    dbSonicModels[i].Padding = new Thickness(15, 12.5, 15, 12.5);
                }

                dbSonicModels[i].Flavor = App.Flavors.Find(x => x.Code == dbSonicModels[i].FlavorCode);

                if (dbSonicModels[i].Flavor == null)
                {
                    // A flavor code missing from App.Flavors falls back to the entry with code
                    // "0".
                    dbSonicModels[i].Flavor = App.Flavors.Find(x => x.Code == "0");
                }

                // StrengthCode is stored as text and parsed to match the strength's integer Code.
                // A non-numeric value throws FormatException.
                dbSonicModels[i].Strength = dbSonicModels[i].Flavor.StrengthModels.Find(x => x.Code == int.Parse(dbSonicModels[i].StrengthCode));

                List<DBConsumptionEventModel> events;

                // With the All text, events from every device count; otherwise only the selected
                // serial number's events count. The events come from _eventsInTimePeriod, so a
                // sonic selection does not narrow these totals.
                if (CurrentDeviceFilter == AppResources.SegmentedBarControlDevicesAll)
                {
                    events = _eventsInTimePeriod.Where(x => x.SonicID == dbSonicModels[i].SonicID).ToList();
                }
                else
                {
                    events = _eventsInTimePeriod.Where(x => x.SonicID == dbSonicModels[i].SonicID && x.DeviceSerialNumber == CurrentDeviceFilter).ToList();
                }

                // Uses the same formulas as CreateEntry, so a row's text agrees with the bars
                // built from the same events.
                double eventsDuration = events.Sum(item => item.Duration) * 100 / Constants.sonicDurationMax;
                TimeSpan timeSpan = TimeSpan.FromMilliseconds(events.Sum(item => item.Duration));

                if (_currentFilter == AppResources.SegmentedBarControlFilterLiquid)
                {
                    dbSonicModels[i].InformationDisplayed = string.Format("{0} %", UtilHelper.LimitToRange(Convert.ToInt32(eventsDuration), 0, 100));
                }
                else if (_currentFilter == AppResources.SegmentedBarControlFilterPuff)
                {
                    dbSonicModels[i].InformationDisplayed = events.Count().ToString() + " inhalations";
                }
                else if (_currentFilter == AppResources.SegmentedBarControlFilterDuration)
                {
                    dbSonicModels[i].InformationDisplayed = string.Format("{0:0} s", Convert.ToInt32(timeSpan.TotalSeconds));
                }
            }

            return dbSonicModels;
        }

        /// <summary>
        /// Toggles the selection the same way as SonicSelectedCommand's handler, sets the bar
        /// colour, then reloads in the same order.
        /// </summary>
        private void OnSonicSelected(DBSonicModel dbSonicModel)
        {
            if (_sonicSelected != null && _sonicSelected.SonicID == dbSonicModel.SonicID)
            {
                _sonicSelected = null;
                DefaultChartEntryColor = (Color)Application.Current.Resources["DefaultChartEntryColor"];
            }
            else
            {
                _sonicSelected = dbSonicModel;
                DefaultChartEntryColor = dbSonicModel.Strength.LabelPlainColor;
            }

            InitEventsForTimePeriod();
            InitData();
        }
    }
}
