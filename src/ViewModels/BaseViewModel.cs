using Acr.UserDialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Quavefen.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        #region Properties & Variables
        public bool IsBusy;
        #endregion

        /// <summary>
        /// Awaits a task the caller already started; its exceptions are swallowed, and the busy
        /// flag resets once it ends.
        /// </summary>
        public async Task RunSafe(Task task, bool showLoading = true, string loadingMessage = "")
        {
            // A call made while another is pending returns at once without awaiting its task.
            if (IsBusy)
                return;

            try
            {
                IsBusy = true;

                if (showLoading)
                    UserDialogs.Instance.ShowLoading(loadingMessage);

                await task;
            }
            catch (Exception)
            {
                IsBusy = false;
                UserDialogs.Instance.HideLoading();
            }
            finally
            {
                IsBusy = false;

                if (showLoading)
                    UserDialogs.Instance.HideLoading();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "") => OnPropertyChanged(propertyName);

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName] string propertyName = "")
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
