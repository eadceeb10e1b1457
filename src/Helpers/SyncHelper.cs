/*
 * Pushes the signed-in user's pending local changes to the back end in a fixed order, then copies
 * any of the user's back-end sonics that the database lacks. SynchronizeAsync keeps at most one
 * run going through _synchronizing, and SendPendingChangesAsync does the work. Each step reads
 * flagged rows from App.Database, calls a service from DependencyService, and updates or removes
 * the local row only when the reply carries no error. An exception from any service call ends the
 * run and skips the steps after it.
 */
using System.Linq;
using System.Threading.Tasks;
using Quavefen.Models;
using Quavefen.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.Helpers
{
    /// <summary>
    /// Sends the changes the database holds for the back end: deleted and updated devices,
    /// activated and deleted sonics and consumption events; then pulls the user's sonics.
    /// </summary>
    public static class SyncHelper
    {
        /// <summary>
        /// The synchronization that runs, if any: a call meanwhile joins it, so timer ticks never
        /// overlap.
        /// </summary>
        private static Task _synchronizing = Task.CompletedTask;

        public static Task SynchronizeAsync()
        {
            // A run that faulted or was cancelled also counts as completed, so the next call
            // starts a fresh run instead of handing back the old failure.
            if (_synchronizing.IsCompleted)
                _synchronizing = SendPendingChangesAsync();
            return _synchronizing;
        }

        private static async Task SendPendingChangesAsync()
        {
            // Preferences gives an empty string when no user is stored, and that fails to parse,
            // so nothing is sent or pulled without a signed-in user.
            if (!int.TryParse(Preferences.Get("userID", string.Empty), out int userID))
                return;

            var customerDeviceService = DependencyService.Get<ICustomerDeviceService>();
            var customerSonicService = DependencyService.Get<ICustomerSonicService>();

            foreach (var dbDeviceModel in App.Database.GetAllDBDeviceModelsToDeletedByUser(userID))
            {
                // A device whose delete fails keeps its local row for a later run to try again.
                if ((await customerDeviceService.DeleteCustomerDeviceAsync(dbDeviceModel)).ErrorResponseModel == null)
                    App.Database.DeleteDBDeviceModel(dbDeviceModel);
            }

            foreach (var dbDeviceModel in App.Database.GetAllDBDeviceModelsToPatchedByUser(userID))
            {
                if ((await customerDeviceService.PatchCustomerDeviceAsync(dbDeviceModel, dbDeviceModel.FirmwareVersion)).ErrorResponseModel == null)
                {
                    // The flag is cleared only after a successful patch; a failed patch leaves the
                    // row as it was.
                    dbDeviceModel.ToBePatchedFromBackend = false;
                    App.Database.SaveDBDeviceModel(dbDeviceModel);
                }
            }

            // Sonics waiting for deletion are not activated first; the delete step below handles
            // them.
            foreach (var dbSonicModel in App.Database.GetAllDBSonicModelsByUserAndNotBackendActivated(userID).Where(x => !x.ToBeDeletedFromBackend))
            {
                if ((await customerSonicService.ActivateCustomerSonicAsync(dbSonicModel)).ErrorResponseModel == null)
                {
                    dbSonicModel.IsBackendActivated = true;
                    App.Database.SaveDBSonicModel(dbSonicModel);
                }
            }

            foreach (var dbSonicModel in App.Database.GetAllDBSonicModelsToDeletedByUser(userID))
            {
                if ((await customerSonicService.DeleteCustomerSonicAsync(dbSonicModel)).ErrorResponseModel == null)
                    App.Database.DeleteDBSonicModel(dbSonicModel);
            }

            var dbConsumptionEventModels = App.Database.GetAllDBConsumptionEventModelsByUserAndNotBackendSynchronised(userID);
            // Events go up as one batch. An empty list skips the call, and an error reply leaves
            // every event in the batch unsynchronized.
            if (dbConsumptionEventModels.Count > 0
                && (await DependencyService.Get<IConsumptionService>().PostConsumptionEventsAsync(dbConsumptionEventModels)).ErrorResponseMessage == null)
            {
                foreach (var dbConsumptionEventModel in dbConsumptionEventModels)
                {
                    dbConsumptionEventModel.IsBackendSynchronized = true;
                    App.Database.SaveDBConsumptionEventModel(dbConsumptionEventModel);
                }
            }

            var customerSonics = await customerSonicService.GetCustomerSonicsAsync();
            // A null sonic list in the reply is treated as empty.
            foreach (var customerSonicModel in customerSonics.CustomerSonicModels ?? Enumerable.Empty<CustomerSonicModel>())
            {
                // A sonic already stored for this user is left untouched, so local flags such as a
                // pending deletion are not overwritten by the back-end copy.
                if (App.Database.GetDBSonicModelBySonicIDAndUser(userID, customerSonicModel.SonicID) != null)
                    continue;

                App.Database.SaveDBSonicModel(new DBSonicModel
                {
                    UserID = userID,
                    SonicID = customerSonicModel.SonicID,
                    DeviceSerialNumber = customerSonicModel.DeviceSerialNumberActivation,
                    FlavorCode = customerSonicModel.FlavorCode,
                    StrengthCode = customerSonicModel.StrengthCode,
                    UsageCode = customerSonicModel.UsageCode,
                    ManufacturerID = customerSonicModel.ManufacturerID,
                    Duration = customerSonicModel.Duration,
                    MaxDuration = customerSonicModel.MaxDuration,
                    StatusDate = customerSonicModel.StatusDate,
                    IsFromBackend = true,
                    IsBackendActivated = true
                });
            }
        }
    }
}
