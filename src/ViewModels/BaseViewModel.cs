/*
 * Runs an awaited task for view models, with an IsBusy flag blocking overlapping calls and an
 * Acr.UserDialogs loading overlay shown and hidden around it; exceptions from the task end in the
 * catch and are not rethrown.
 */
using Acr.UserDialogs;
using Quavefen.Models;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Quavefen.ViewModels
{
    public class BaseViewModel : BaseModel
    {
        #region Properties & Variables
        public bool IsBusy;
        #endregion

        public async Task RunSafe(Task task, bool showLoading = true, string loadingMessage = "")
        {
            // A call made while another is still awaiting returns at once, without awaiting its
            // own task.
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
                // Runs on success and failure alike, so the flag is cleared before the method
                // returns.
                IsBusy = false;

                if (showLoading)
                    UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling member's name, so a property setter can call this
        /// with no argument.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = "") => OnPropertyChanged(propertyName);
    }
}
