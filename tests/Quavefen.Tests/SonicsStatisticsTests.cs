/*
 * Exercises the sonic list, the flavour page and the statistics page through their view models.
 * Data goes straight into the local database or comes from the simulated radio and the back-end
 * stub. Start resets the harness and launches logged in; Open swaps the main page's detail for the
 * page under test and waits until it is shown. Sonic and Puff write rows already marked as known
 * to the back end. At places each puff at noon of a past day, and Bar counts bars back from the
 * newest.
 */
using System.Reflection;
using ApiServer;
using Plugin.BLE;
using Quavefen.Helpers;
using Quavefen.Models;
using Quavefen.Pages;
using Quavefen.Pages.SonicsPages;
using Quavefen.Services;
using Quavefen.ViewModels;
using Quavefen.ViewModels.SonicsModels;
using Xamarin.Forms;
using static Quavefen.Resources.AppResources;
using static Quavefen.Tests.AppHarness;

namespace Quavefen.Tests
{
    public class SonicsStatisticsTests
    {
        const string Pod = "P26A00451", SecondPod = "P26B00452", Serial = "QF2611001";

        /// <summary>
        /// User 1 on a new phone (new BLE service, no rows); when asked, both sample devices are the user's
        /// on the back end, bonded, and the second holds a sonic with one puff too.
        /// </summary>
        static void Start(bool withDevice = false)
        {
            AppHarness.Reset();
            // Device 1 is bonded and given a sonic with one puff, and every simulated device is
            // registered to user 1 on the stub.
            if (withDevice)
            {
                SimulatedRadio.Devices[1].Paired = true;
                SimulatedRadio.Devices[1].Sonic = new SimulatedSonic { Id = SecondPod, Flavor = 7, Strength = 11, MaxDuration = 600, Puffs = { new SimulatedPuff { Time = DateTimeOffset.UtcNow, Duration = 900 } } };
                lock (Store.Sync)
                    foreach (var device in SimulatedRadio.Devices)
                        Store.Devices.Add(new CustomerDevice { SerialNumber = device.SerialNumber, CustomerID = "1", Uuid = device.Id.ToString(), FirmwareVersion = device.FirmwareVersion, SKU = device.Sku });
            }
            Launch(loggedIn: true);
            WaitFor<HomePage>();
        }

        static T Open<T>(Page page)
        {
            ((FlyoutPage)Application.Current.MainPage).Detail = new NavigationPage(page);
            // Waits until the platform lists the page as visible before its view model is used.
            Assert.True(Pump(() => PhonePlatform.FormsPlatform.VisiblePages.Contains(page)));
            return (T)page.BindingContext;
        }

        static void Sonic(string id, string flavor = "5", string strength = "11") =>
            App.Database.SaveDBSonicModel(new DBSonicModel { UserID = 1, SonicID = id, FlavorCode = flavor, StrengthCode = strength, IsBackendActivated = true });

        /// <summary>
        /// Noon of the local calendar day daysAgo back, with that clock time read as UTC; noon
        /// keeps the time well away from either midnight.
        /// </summary>
        static long At(int daysAgo) => new DateTimeOffset(DateTime.Today.AddDays(-daysAgo).AddHours(12).Ticks, TimeSpan.Zero).ToUnixTimeSeconds();

        /// <summary>
        /// Durations are in milliseconds, so 30000 is 30 s; the row is marked as already
        /// synchronized.
        /// </summary>
        static void Puff(string sonic, int daysAgo, int ms, string serial = Serial) =>
            App.Database.SaveDBConsumptionEventModel(new DBConsumptionEventModel { UserID = 1, SonicID = sonic, DeviceSerialNumber = serial, Timestamp = At(daysAgo).ToString(), Duration = ms, IsBackendSynchronized = true });

        static void Sync(Func<bool> done)
        {
            var sync = SyncHelper.SynchronizeAsync();
            Assert.True(Pump(() => sync.IsCompleted && done()));
        }

        static List<DBConsumptionEventModel> Events() => App.Database.GetDBConsumptionEventModelsBySonicID(Pod);

        static DBSonicModel Row() => App.Database.GetDBSonicModelBySonicIDAndUser(1, Pod);

        static string Info(StatisticsViewModel vm) => vm.Sonics.Single(s => s.SonicID == Pod).InformationDisplayed;

        /// <summary>
        /// The entries are reversed, so index 0 is the newest bar and Bar(vm, 1) is the bar for one
        /// day ago.
        /// </summary>
        static Microcharts.ChartEntry Bar(StatisticsViewModel vm, int daysAgo) => vm.ChartStatistics.Entries.Reverse().ElementAt(daysAgo);

        static void Period(StatisticsViewModel vm, string period)
        {
            vm.TimePeriodFilterCommand.Execute(null);
            Answer("Time period", period);
            // Waits for the new period and for the loading dialog to close, so the figures are
            // read after the reload.
            Assert.True(Pump(() => vm.TimePeriodSelected == period && Dialogs.Loading == null));
        }

        [Fact]
        public void DeviceSonicAndPuffsAreStoredActivatedPostedAndPulled()
        {
            Start(withDevice: true);
            // Reading the bonded devices stores the sonics and their puffs: eight for Pod and one
            // for SecondPod.
            Assert.True(Pump(() => Events().Count == 8 && App.Database.GetDBConsumptionEventModelsBySonicID(SecondPod).Count == 1));

            // The sync must register Pod to user 1 and post all eight events.
            Sync(() => Store.Pods.Any(p => p.PodId == Pod && p.UserID == 1) && Store.ConsumptionEvents.Count(e => e.PodId == Pod) == 8);
            Assert.True(Row().IsBackendActivated);
            Assert.All(Events(), e => Assert.True(e.IsBackendSynchronized));

            lock (Store.Sync)
                Store.ConsumptionEvents.Add(new ConsumptionEvent { Id = 99, PodId = Pod, DeviceSerialNumber = Serial, UserID = 1, Duration = 900, Timestamp = At(1) });
            // Pulling by device serial over the window from 0 to now adds the ninth event; the
            // count of 9 shows that the eight known events are not stored again.
            var pull = ConsumptionHelper.GetConsumptionEventsByDeviceAsync(Serial, "0", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
            Assert.True(Pump(() => pull.IsCompleted));
            Assert.Equal(9, Events().Count);
        }

        [Fact]
        public void SonicsPageGroupsByFlavourAndStrength()
        {
            Start();
            var vm = Open<SonicsViewModel>(new SonicsPage());
            Assert.True(Pump(() => !vm.IsRefreshing && !vm.IsOneSonicInDB));

            // A1 and A2 share flavour 5 and strength 11, so they form one group of 2. B1 differs
            // in strength and C1 in flavour, which gives three groups in the asserted order.
            Sonic("A1"); Sonic("A2"); Sonic("B1", strength: "5"); Sonic("C1", flavor: "7");
            vm.RefreshCommand.Execute(null);
            Assert.True(Pump(() => vm.SonicsGroupModels.Count == 3 && vm.IsOneSonicInDB));
            Assert.Equal(new[] { "Spearmint 11 2", "Spearmint 5 1", "Double Apple 11 1" },
                vm.SonicsGroupModels.Select(g => $"{g.Flavor.Name} {g.Strength.Code} {g.SonicsQuantity}"));
        }

        [Fact]
        public void SonicsFlavorPageShowsFiguresAndDeletesASonic()
        {
            Start();
            Sonic(Pod); Sonic("P2");
            // The back-end row gives the deletion something to remove.
            lock (Store.Sync) Store.Pods.Add(new CustomerPod { PodId = Pod, UserID = 1 });
            Puff(Pod, 1, 30000); Puff(Pod, 2, 60000);
            var sonics = Open<SonicsViewModel>(new SonicsPage());
            Assert.True(Pump(() => sonics.SonicsGroupModels.Count == 1));

            sonics.SonicsGroupSelectedCommand.Execute(sonics.SonicsGroupModels[0]);
            var vm = (SonicsFlavorViewModel)WaitFor<SonicsFlavorPage>().BindingContext;
            var sonic = vm.SonicsGroupModel.Sonics.Single(s => s.SonicID == Pod);
            // Two puffs of 30 s and 60 s give a puff count of 2, and their 90 s of use show as 15.
            Assert.Equal((2, 15d), (sonic.PuffConsumed, sonic.LiquidConsumed));

            vm.SonicSelectedCommand.Execute(sonic);
            vm.DeleteSonicCommand.Execute(null);
            Answer("delete this sonic", AlertDeleteTrue);
            // Both the flavour page and the list page reflect the deletion before the sync removes
            // the pod from the stub.
            Assert.True(Pump(() => vm.SonicsGroupModel?.Sonics.Count == 1 && sonics.SonicsGroupModels.FirstOrDefault()?.SonicsQuantity == 1));
            Sync(() => !Store.Pods.Any(p => p.PodId == Pod));
            Assert.Null(Row());
        }

        [Fact]
        public void StatisticsShowDevicesFiltersChartAndCartridges()
        {
            Start();
            // With no events stored, the page reports none.
            Assert.False(Open<StatisticsViewModel>(new StatisticsPage()).IsEventsInDb);

            Sonic(Pod); Sonic("P2");
            // Pod gets two 30 s puffs a day ago and one 60 s puff three days ago; P2 gets one 6 s
            // puff a day ago on a second device.
            Puff(Pod, 1, 30000); Puff(Pod, 1, 30000); Puff(Pod, 3, 60000); Puff("P2", 1, 6000, "QF2611002");
            var vm = Open<StatisticsViewModel>(new StatisticsPage());
            Assert.Equal(new[] { SegmentedBarControlDevicesAll, Serial, "QF2611002" }, vm.FiltersDBDeviceModels);
            // There are seven daily bars, and by these figures one unit is 6 s of use. Day 1 holds
            // 60 + 6 = 66 s, shown as 11, and day 3 holds 60 s, shown as 10. Pod's 120 s show as
            // 20 %.
            Assert.Equal((7, 11f, 10f, "20 %"), (vm.ChartStatistics.Entries.Count(), Bar(vm, 1).Value, Bar(vm, 3).Value, Info(vm)));

            vm.FiltersItemChangedCommand.Execute(SegmentedBarControlFilterPuff);
            // Counting puffs, day 1 has 3: two of Pod's and the one of P2's. Pod's information
            // counts its 3 puffs.
            Assert.Equal((3f, "3 inhalations"), (Bar(vm, 1).Value, Info(vm)));
            vm.DevicesItemChangedCommand.Execute(Serial);
            // Filtered to Serial's device, P2's puff drops out because it was on the other device,
            // leaving 2.
            Assert.Equal(2f, Bar(vm, 1).Value);
            vm.DevicesItemChangedCommand.Execute(SegmentedBarControlDevicesAll);
            vm.SonicSelectedCommand.Execute(vm.Sonics.Single(s => s.SonicID == "P2"));
            // Selecting P2 limits the bar to its one puff.
            Assert.Equal(1f, Bar(vm, 1).Value);
            vm.FiltersItemChangedCommand.Execute(SegmentedBarControlFilterDuration);
            // By duration, the bar shows P2's 6 s, while Pod's information stays at its 120 s
            // total.
            Assert.Equal((6f, "120 s"), (Bar(vm, 1).Value, Info(vm)));
        }

        [Fact]
        public void FiguresAreClampedAndFollowThePeriod()
        {
            Start();
            Sonic(Pod);
            Sonic("P2");
            Puff(Pod, 1, 700000); Puff(Pod, 6, 1000); Puff(Pod, 7, 1000); Puff(Pod, 30, 1000); Puff("P2", 20, 1000);
            var group = new SonicsGroupModel { Sonics = new List<DBSonicModel> { Row() } };
            new SonicsFlavorViewModel(null, group);
            // Pod's puffs of 700 s, 1 s, 1 s and 1 s would come to about 117 at the rate above,
            // but the figure stops at 100.
            Assert.Equal(100d, group.Sonics[0].LiquidConsumed);

            var page = new StatisticsPage();
            var vm = Open<StatisticsViewModel>(page);
            Assert.Equal(("100 %", "100"), (Info(vm), Bar(vm, 1).ValueLabel));
            vm.FiltersItemChangedCommand.Execute(SegmentedBarControlFilterPuff);
            // The default period counts the puffs one and six days ago but not the ones seven and
            // thirty days ago.
            Assert.Equal("2 inhalations", Info(vm));
            page.SendDisappearing(); // the app in the background, then back
            page.SendAppearing();
            Period(vm, "Last month");
            // A month adds the puff seven days ago; a year adds the one thirty days ago.
            Assert.Equal("3 inhalations", Info(vm));
            Period(vm, "Last year");
            Assert.Equal("4 inhalations", Info(vm));
            Period(vm, "Last week");
            // Back at a week, P2 drops out, since its only puff is twenty days old.
            Assert.Equal(Pod, vm.Sonics.Single().SonicID);
        }
    }
}
