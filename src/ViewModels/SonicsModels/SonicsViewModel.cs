/*
 * Builds the list of the user's sonics from the local database, grouped by flavor code and
 * strength code. Each group becomes a SonicsGroupModel whose flavor and strength are looked up in
 * App.Flavors. A refresh runs on construction, through RefreshCommand, and whenever
 * SonicsFlavorViewModel sends "sonicsListUpdated" after a deletion. Selecting a group pushes a
 * SonicsFlavorPage for it, and IsOneSonicInDB reports whether any sonic row was found.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Quavefen.Models;
using Quavefen.Pages.SonicsPages;
using Quavefen.Resources;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.ViewModels.SonicsModels
{
    public class SonicsViewModel : BaseViewModel
    {

        #region Vars and properties

        INavigation _navigation;
        /// <summary>
        /// Replaced as a whole on each refresh rather than edited in place; the setter raises the
        /// notification for the new collection.
        /// </summary>
        ObservableCollection<SonicsGroupModel> _sonicsGroupModels = new ObservableCollection<SonicsGroupModel>();
        public ObservableCollection<SonicsGroupModel> SonicsGroupModels
        {
            get {
                return _sonicsGroupModels;
            }
            set {
                if (object.Equals(SonicsGroupModels, value))
					return;
                _sonicsGroupModels = value;
                OnPropertyChanged(nameof(this.SonicsGroupModels));
            }
        }

        bool _isRefreshing;
        public bool IsRefreshing
        {
            get {
                return _isRefreshing;
            }
            set {
                if (_isRefreshing == value)
                    return;
                _isRefreshing = value;
                OnPropertyChanged(nameof(this.IsRefreshing));
            }
        }

        bool _isViewRefreshing;
        public bool IsViewRefreshing {
            get {
                return _isViewRefreshing;
            }
            set {
                if (_isViewRefreshing == value)
                    return;
                _isViewRefreshing = value;
                OnPropertyChanged(nameof(this.IsViewRefreshing));
            }
        }

        string _userIDPreferences => Preferences.Get("userID", string.Empty);

        /// <summary>
        /// Starts true and is recomputed on every load; it is false only when the query returns no
        /// rows.
        /// </summary>
        bool _isOneSonicInDB = true;
        public bool IsOneSonicInDB
        {
            get {
                return _isOneSonicInDB;
            }
            set {
                if (_isOneSonicInDB == value)
                    return;
                _isOneSonicInDB = value;
                OnPropertyChanged(nameof(this.IsOneSonicInDB));
            }
        }

        ICommand _refreshCommand;
        public ICommand RefreshCommand
        {
            get {
                return _refreshCommand;
            }
            set
            {
                if (object.Equals(_refreshCommand, value))
                    return;
                _refreshCommand = value;
                OnPropertyChanged(nameof(this.RefreshCommand));
            }
        }

        ICommand _menuBtnCommand;
        public ICommand MenuBtnCommand {
            get => _menuBtnCommand;
            set {
                if (object.Equals(_menuBtnCommand, value))
					return;
				_menuBtnCommand = value;
                OnPropertyChanged(nameof(this.MenuBtnCommand));
            }
        }

        ICommand _sonicsGroupSelectedCommand;
        public ICommand SonicsGroupSelectedCommand {
            get => _sonicsGroupSelectedCommand;
            set {
                if (object.Equals(_sonicsGroupSelectedCommand, value))
					return;
				_sonicsGroupSelectedCommand = value;
                OnPropertyChanged(nameof(this.SonicsGroupSelectedCommand));
            }
        }

        #endregion

        #region Constructor

        public SonicsViewModel(INavigation navigation)
        {

            _navigation = navigation;

            InitRefreshCommand();
            InitMenuBtnCommand();
            InitSonicsGroupSelectedCommand();

            // Every message from a SonicsFlavorViewModel triggers a full reload through the same
            // command, so the IsRefreshing guard applies to it too.
            MessagingCenter.Subscribe<SonicsFlavorViewModel>(this, "sonicsListUpdated", (sender) =>
            {
                RefreshCommand.Execute(null);
            });

            /* Execute the RefreshCommand when starting the page */
            RefreshCommand.Execute(null);

        }

        #endregion

        #region Command init

        void InitRefreshCommand()
        {
            RefreshCommand = new Command(async () =>
            {

                // IsRefreshing is set before the first await inside the load, so a request
                // arriving while a load runs is dropped rather than starting a second one.
                if (!IsRefreshing)
				{
                    await InitSonicsAsync();
				}

            });
        }

        void InitMenuBtnCommand()
        {
            MenuBtnCommand = new Command(() =>
            {

                (Application.Current.MainPage as FlyoutPage).IsPresented = false;
                (Application.Current.MainPage as FlyoutPage).IsPresented = true;

            });
        }

        void InitSonicsGroupSelectedCommand()
        {
            SonicsGroupSelectedCommand = new Command<SonicsGroupModel>((SonicsGroupModel sonicsGroupSelected) =>
            {
                // The push is not awaited. The tapped group object is handed to the new page,
                // whose view model later changes its Sonics list.
                _navigation.PushAsync(new SonicsFlavorPage(sonicsGroupSelected));
            });
        }

        #endregion

        #region Operations

        async Task InitSonicsAsync()
        {
            IsRefreshing = true;
            // The empty collection is published first, then replaced by the loaded one.
            SonicsGroupModels = new ObservableCollection<SonicsGroupModel>();
            SonicsGroupModels = await InitSonicsGroupsCollection();
            IsRefreshing = false;
            IsViewRefreshing = false;
        }

        async Task<ObservableCollection<SonicsGroupModel>> InitSonicsGroupsCollection()
        {

            /* Get all DBSonicModels for user */
            List<DBSonicModel> dbSonicModelList = App.Database.GetAllDBSonicModelsByUserNotToBeDeleted(Convert.ToInt32(_userIDPreferences));

            ObservableCollection<SonicsGroupModel> newSonicsGroupModels = new ObservableCollection<SonicsGroupModel>();

            // With no rows, the method returns before the loading dialog is shown, so this path
            // needs no HideLoading.
            if (dbSonicModelList.Count == 0)
			{
                IsOneSonicInDB = false;

                return newSonicsGroupModels;
			}

            IsOneSonicInDB = true;

            // The grouping below keys on the FlavorCode and StrengthCode pair, compared by value.
            // Rows with codes (A,1), (A,1), (B,1) yield two groups of sizes 2 and 1, in first-seen
            // order. Every group has at least one row, so FirstOrDefault returns a row.
            UserDialogs.Instance.ShowLoading(AppResources.Loading);

            /* Group sonics by flavor/strength code */
            List<List<DBSonicModel>> groupedList =
            (from dbSonicModel in dbSonicModelList
             group dbSonicModel by new { dbSonicModel.FlavorCode, dbSonicModel.StrengthCode } into grouped
             select grouped.ToList()).ToList();

            /* Spawn all SonicsGroupModels and populate newSonicsGroupModels */
            foreach (var sonicsList in groupedList) {

                /* Create new SonicsGroupModel */
                SonicsGroupModel newSonicsGroupModel = new SonicsGroupModel() {
                    Sonics = sonicsList,
                    StrengthCode = sonicsList.FirstOrDefault().StrengthCode,
                    SonicsQuantity = sonicsList.Count,
                };

                /* Assign proper flavor model */
                newSonicsGroupModel.Flavor = App.Flavors.Find(x => x.Code == sonicsList.FirstOrDefault().FlavorCode);
                /* If nothing assigned, use default */
                if (newSonicsGroupModel.Flavor == null) {
                    // The flavor coded "0" is the fallback when the group's code is not in
                    // App.Flavors. The strength is then matched by parsing the string StrengthCode
                    // with int.Parse against each strength model's Code.
                    newSonicsGroupModel.Flavor = App.Flavors.Find(x => x.Code == "0");
                }

                /* Assign proper strength model from flavor model */
                newSonicsGroupModel.Strength = newSonicsGroupModel.Flavor.StrengthModels.Find(x => x.Code == int.Parse(newSonicsGroupModel.StrengthCode));

                /* Save newSonicsGroupModel in collection of SonicsGroupModels */
                newSonicsGroupModels.Add(newSonicsGroupModel);
            }

            // The first group gets 25 on top and the rest 12.5, with 12.5 below every group, so
            // neighbouring groups are 12.5 + 12.5 = 25 apart, matching the outer margin.
            for (int i = 0; i < newSonicsGroupModels.Count; i++)
			{

                if (i == 0)
				{
                    newSonicsGroupModels[i].Padding = new Thickness(25, 25, 25, 12.5);
				} else
				{
                    newSonicsGroupModels[i].Padding = new Thickness(25, 12.5, 25, 12.5);
				}

			}

            // Waits a fixed 500 ms after the work is done before hiding the loading dialog.
            await Task.Delay(500);
            UserDialogs.Instance.HideLoading();

            return newSonicsGroupModels;
        }

        #endregion

    }
}
