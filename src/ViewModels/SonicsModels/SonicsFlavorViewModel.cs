/*
 * Shows the sonics of one flavor/strength group, lets the user highlight one sonic at a time, and
 * flags the highlighted one for deletion. The group handed to the constructor is kept as
 * _sonicsGroupModelReceived and changed in place. Refreshing writes each sonic's padding and
 * consumption figures from the local database, then republishes that same object through the bound
 * SonicsGroupModel property. Selection state lives in _sonicSelected and _previousSonicSelected
 * and drives IsSonicSelected. After a deletion it sends "sonicsListUpdated" so SonicsViewModel
 * rebuilds its list, and it pops the page once the group is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Acr.UserDialogs;
using Quavefen.Helpers;
using Quavefen.Models;
using Quavefen.Resources;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.ViewModels.SonicsModels
{
    public class SonicsFlavorViewModel : BaseViewModel
    {
        #region Vars and properties

        INavigation _navigation;

        #region Public properties

        bool _isRefreshing;
        public bool IsRefreshing {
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

        /* Bound */
        Quavefen.Models.SonicsGroupModel _sonicsGroupModel;
        /// <summary>
        /// RefreshData sets this to null and then back to the received group, so listeners are
        /// notified even though the object is the same.
        /// </summary>
        public Quavefen.Models.SonicsGroupModel SonicsGroupModel {
            get {
                return _sonicsGroupModel;
            }
            set {
                if (Object.Equals(_sonicsGroupModel, value))
                    return;
                _sonicsGroupModel = value;
                OnPropertyChanged(nameof(this.SonicsGroupModel));
            }
        }

        /* Received upon instanciation */
        Quavefen.Models.SonicsGroupModel _receivedSonicsGroupModel;
        /// <summary>
        /// Group passed to the constructor; InitData and the delete command read and change its
        /// Sonics list directly.
        /// </summary>
        Quavefen.Models.SonicsGroupModel _sonicsGroupModelReceived {
            get {
                return _receivedSonicsGroupModel;
            }
            set {
                if (Object.Equals(_receivedSonicsGroupModel, value))
                    return;
                _receivedSonicsGroupModel = value;
                OnPropertyChanged(nameof(this._sonicsGroupModelReceived));
            }
        }

        Quavefen.Models.DBSonicModel _selectedSonic;
        /// <summary>
        /// Sonic the delete command acts on; set by the selection command and cleared after a
        /// delete or on back.
        /// </summary>
        Quavefen.Models.DBSonicModel _sonicSelected {
            get {
                return _selectedSonic;
            }
            set {
                if (Object.Equals(_selectedSonic, value))
                    return;
                _selectedSonic = value;
                OnPropertyChanged(nameof(this._sonicSelected));
            }
        }
        Quavefen.Models.DBSonicModel _previousSelectedSonic;
        /// <summary>
        /// Last sonic tapped, used to detect a second tap on the same SonicID and to reset the
        /// highlight of the earlier one.
        /// </summary>
        Quavefen.Models.DBSonicModel _previousSonicSelected
        {
            get
            {
                return _previousSelectedSonic;
            }
            set
            {
                if (Object.Equals(_previousSelectedSonic, value))
                    return;
                _previousSelectedSonic = value;
                OnPropertyChanged(nameof(this._previousSonicSelected));
            }
        }

        /* Bound */
        bool _isSonicSelected;
        public bool IsSonicSelected
        {
            get {
                return _isSonicSelected;
            }
            set {
                if (_isSonicSelected == value)
                    return;
                _isSonicSelected = value;
                OnPropertyChanged(nameof(this.IsSonicSelected));
            }
        }

        #endregion

        #region Public commands

        ICommand _backBtnCommand;
        public ICommand BackBtnCommand {
            get => _backBtnCommand;
            set {
                if (object.Equals(_backBtnCommand, value))
					return;
				_backBtnCommand = value;
                OnPropertyChanged(nameof(this.BackBtnCommand));
            }
        }

        ICommand _refreshCommand;
        public ICommand RefreshCommand {
            get => _refreshCommand;
            set {
                if (object.Equals(_refreshCommand, value))
					return;
				_refreshCommand = value;
                OnPropertyChanged(nameof(this.RefreshCommand));
            }
        }

        ICommand _sonicSelectedCommand;
        public ICommand SonicSelectedCommand {
            get => _sonicSelectedCommand;
            set {
                if (object.Equals(_sonicSelectedCommand, value))
					return;
				_sonicSelectedCommand = value;
                OnPropertyChanged(nameof(this.SonicSelectedCommand));
            }
        }

        ICommand _deleteSonicCommand;
        public ICommand DeleteSonicCommand {
            get => _deleteSonicCommand;
            set {
                if (object.Equals(_deleteSonicCommand, value))
					return;
				_deleteSonicCommand = value;
                OnPropertyChanged(nameof(this.DeleteSonicCommand));
            }
        }

        #endregion

        #region Private properties

        /// <summary>
        /// Read from preferences on every access; the delete command parses it with int.Parse,
        /// which throws on text that is not an integer.
        /// </summary>
        string _userIDPreferences => Preferences.Get("userID",string.Empty);

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// The received group must be stored and every command created before RefreshCommand is
        /// executed below, because the refresh reads the group and Execute is called through the
        /// command property.
        /// </summary>
        public SonicsFlavorViewModel(INavigation navigation, SonicsGroupModel sonicsGroupModel)
        {

            _navigation = navigation;

            _sonicsGroupModelReceived = sonicsGroupModel;

            InitBackBtnCommand();
            InitRefreshCommand();
            InitSonicSelectedCommand();
            InitDeleteSonicCommand();

            /* Execute the RefreshCommand when starting the page */
            RefreshCommand.Execute(null);

        }

        #endregion

        #region Command init

        void InitBackBtnCommand()
        {
            // The highlight colour is stored on the sonic object itself rather than in this view
            // model, so it is reset to the unselected resource colour before leaving.
            BackBtnCommand = new Command(async() => {

                /* Unselect selected sonic */
                if (_sonicSelected != null)
					_sonicSelected.BackgroundColorItemSelected = (Xamarin.Forms.Color)Application.Current.Resources["BackgroundUnselectedItemColor"];
				
				_sonicSelected = null;
				IsSonicSelected = false;

                await _navigation.PopAsync();

            });
        }

        void InitRefreshCommand()
        {
            RefreshCommand = new Command(() => {
				RefreshData();
            });
        }

        void InitSonicSelectedCommand()
        {
            // Toggles selection. A tap on the sonic whose SonicID matches the previous one clears
            // its highlight; any other tap moves the highlight, which is the group strength's
            // LabelPlainColor at alpha 0.2. Tapping A, then B, then B leaves A plain, then B
            // highlighted, then B plain with IsSonicSelected false.
            SonicSelectedCommand = new Command<DBSonicModel>((DBSonicModel dbSonicModel) => {
				                
				if (_previousSonicSelected != null && _previousSonicSelected.SonicID == dbSonicModel.SonicID)
				{

					/* Unselect sonic */
					dbSonicModel.BackgroundColorItemSelected = (Xamarin.Forms.Color)Application.Current.Resources["BackgroundUnselectedItemColor"];

                    /* Empty variables */
                    _previousSonicSelected = null;

                    /* Hide the delete sonic (trash) button */
                    IsSonicSelected = false;

					return;
				}

                /* Unselect previously selected sonic */
				if (_previousSonicSelected != null)
                    _previousSonicSelected.BackgroundColorItemSelected = (Xamarin.Forms.Color)Application.Current.Resources["BackgroundUnselectedItemColor"];

				/* Select sonic */
				dbSonicModel.BackgroundColorItemSelected = new Xamarin.Forms.Color(SonicsGroupModel.Strength.LabelPlainColor.R, SonicsGroupModel.Strength.LabelPlainColor.G, SonicsGroupModel.Strength.LabelPlainColor.B, 0.2);

				/* Add sonic to _sonicSelected variable */
				_sonicSelected = dbSonicModel;

                /* Show the delete sonic (trash) button */
                IsSonicSelected = true;

                /* Add sonic to _previousSonicSelected variable */
                _previousSonicSelected = dbSonicModel;

            });
        }

        void InitDeleteSonicCommand()
        {
            // If the confirmation is declined, nothing changes and the selection stays.
            DeleteSonicCommand = new Command(async () => {
				var resConfirm = await UserDialogs.Instance.ConfirmAsync(AppResources.AlertDeleteSonic, AppResources.AlertDeleteTitle, AppResources.AlertDeleteTrue, AppResources.AlertDeleteFalse);
				if (resConfirm)
                {
					/* Update db */
					DBSonicModel updatedSonicModel = App.Database.GetDBSonicModelBySonicIDAndUser(int.Parse(_userIDPreferences),_sonicSelected.SonicID);
					// The row is only flagged with ToBeDeletedFromBackend and saved. If no row
					// matches the user and SonicID, the group is left as is and only the selection
					// is reset.
					if (updatedSonicModel != null) {
						updatedSonicModel.ToBeDeletedFromBackend = true;
						App.Database.SaveDBSonicModel(updatedSonicModel);

						/* Update receive SonicGruop */
						var delete = _sonicsGroupModelReceived.Sonics.Single(r => r.SonicID == updatedSonicModel.SonicID);
						// The entry found just above with Single, which throws unless exactly one
						// sonic has that SonicID, is removed from the received group so later
						// refreshes leave it out.
						_sonicsGroupModelReceived.Sonics.Remove(delete);

                        /* Tell SonicsViewModel to update list */
                        MessagingCenter.Send<SonicsFlavorViewModel>(this, "sonicsListUpdated");

						/* Empty stack if last sonic deleted, but update liquid left */
						if (_sonicsGroupModelReceived.Sonics.Count == 0)
						{
                            // An empty group closes the page instead of refreshing it. Otherwise
                            // the refresh recomputes paddings, so the alternation stays in step
                            // after the removed index.
                            await _navigation.PopAsync();
						} else {
                            RefreshCommand.Execute(null);
						}

					}

                    /* Empty variables */
                    _sonicSelected = null;

                    /* Hide the delete sonic (trash) button */
                    IsSonicSelected = false;

				}
            });
        }

        #endregion

        #region Operations

        void RefreshData()
        {

            IsRefreshing = true;

            // InitData returns the object already held, so without this null the setter's
            // Object.Equals check would suppress the change notification.
            SonicsGroupModel = null;
            SonicsGroupModel = InitData();

            IsRefreshing = false;

        }

        SonicsGroupModel InitData()
        {

            // Index parity decides padding in Thickness order (left, top, right, bottom). Even
            // indices get (25, 20, 12.5, 5) and odd ones the mirrored (12.5, 20, 25, 5).
            for (int i = 0; i < _sonicsGroupModelReceived.Sonics.Count; i++)
            {

                if (i % 2 == 0)
                {
                    _sonicsGroupModelReceived.Sonics[i].Padding = new Thickness(25, 20, 12.5, 5);
                } else
                {
                    _sonicsGroupModelReceived.Sonics[i].Padding = new Thickness(12.5, 20, 25, 5);
                }

                List<DBConsumptionEventModel> consumptionEventModels = App.Database.GetDBConsumptionEventModelsBySonicID(_sonicsGroupModelReceived.Sonics[i].SonicID);
                // Consumption events recorded for this SonicID give both figures. The puff count
                // is the number of events. The percentage is their summed Duration against
                // Constants.sonicDurationMax, so events totalling half that maximum give 50.
                // Convert.ToInt32 rounds the double to the nearest integer, and LimitToRange is
                // given bounds 0 and 100.
                double liquidConsumedPercentage = (consumptionEventModels.Sum(item => item.Duration) * 100) / Constants.sonicDurationMax;
                _sonicsGroupModelReceived.Sonics[i].PuffConsumed = consumptionEventModels.Count();
                _sonicsGroupModelReceived.Sonics[i].LiquidConsumed = UtilHelper.LimitToRange(Convert.ToInt32(liquidConsumedPercentage), 0, 100);

            }

            // Returns the received object itself, so the bound model and the received one are the
            // same instance.
            return _sonicsGroupModelReceived;
        }

        #endregion
    }
}
