using System.Threading.Tasks;
using Quavefen.Models;
using Quavefen.Services;
using Xamarin.Forms;

namespace Quavefen.Helpers
{
    /// <summary>
    /// Brings the back end's consumption events into the local database.
    /// </summary>
    public static class ConsumptionHelper
    {
        /// <summary>
        /// Fetches the device's events with timestamp in (timestampStart, timestampEnd] and saves
        /// those the database does not hold yet.
        /// </summary>
        public static async Task GetConsumptionEventsByDeviceAsync(string deviceSerialNumber, string timestampStart, string timestampEnd)
        {
            var response = await DependencyService.Get<IConsumptionService>().GetConsumptionEventsByDeviceAsync(deviceSerialNumber, timestampStart, timestampEnd);
            if (response?.ConsumptionEventModels == null)
                return;

            foreach (var consumptionEvent in response.ConsumptionEventModels)
            {
                if (App.Database.GetDBConsumptionEventModelBySonicIDTimestampDurationUserID(consumptionEvent.SonicID, consumptionEvent.Timestamp, consumptionEvent.Duration, consumptionEvent.UserID) != null)
                    continue;

                App.Database.SaveDBConsumptionEventModel(new DBConsumptionEventModel
                {
                    UserID = consumptionEvent.UserID,
                    SonicID = consumptionEvent.SonicID,
                    DeviceSerialNumber = consumptionEvent.DeviceSerialNumber,
                    Timestamp = consumptionEvent.Timestamp,
                    Duration = consumptionEvent.Duration,
                    IsBackendSynchronized = true,
                    BackendID = consumptionEvent.BackendID
                });
            }
        }
    }
}
