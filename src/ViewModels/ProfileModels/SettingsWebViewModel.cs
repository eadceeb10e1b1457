/*
 * Backs a page that shows a title and a URL string given at construction, and offers a back
 * command that pops the current page from the navigation stack passed in. Both strings are set
 * once in the constructor, and each setter raises a property-changed notification through the base
 * view model.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Quavefen.ViewModels.ProfileModels
{
    public class SettingsWebViewModel : BaseViewModel
    {
        #region Vars and properties

        /// <summary>
        /// Navigation stack from the hosting page; the back command pops from it, so it must be
        /// non-null by the time that command runs.
        /// </summary>
        INavigation _navigation;

        #region Public properties

        string _title;
        public string Title
        {
            get => _title;
            set
            {
                // The ordinal comparison skips the notification when the text is unchanged,
                // including null to null.
                if (String.Equals(_title, value, StringComparison.Ordinal))
                    return;

                _title = value;
                OnPropertyChanged(nameof(this.Title));
            }
        }

        string _source;
        public string Source
        {
            get => _source;
            set
            {
                // As with Title, assigning the same URL again raises no notification, so bindings
                // do not reload an identical value.
                if (String.Equals(_source, value, StringComparison.Ordinal))
                    return;

                _source = value;
                OnPropertyChanged(nameof(this.Source));
            }
        }

        #endregion

        #region Public commands

        ICommand _backBtnCommand;
        public ICommand BackBtnCommand
        {
            get => _backBtnCommand;
            set
            {
                if (object.Equals(_backBtnCommand, value))
                    return;
                _backBtnCommand = value;
                OnPropertyChanged(nameof(this.BackBtnCommand));
            }
        }

        #endregion

        #endregion

        #region Constructor

        public SettingsWebViewModel(INavigation navigation, string title, string url)
        {

            _navigation = navigation;

            InitBackBtnCommand();

            Title = title;
            Source = url;

        }

        #endregion

        #region Command init

        void InitBackBtnCommand()
        {
            BackBtnCommand = new Command(async () => {
                await _navigation.PopAsync();
            });
        }

        #endregion

    }
}
