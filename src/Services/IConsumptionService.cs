using System.Collections.Generic;
using System.Threading.Tasks;
using Quavefen.Models;

namespace Quavefen.Services
{
    /// <summary>
    /// Consumption events on the back end's GraphQL endpoint; registered in App.
    /// </summary>
    public interface IConsumptionService
    {
        Task<PostConsumptionEventsResponseModel> PostConsumptionEventsAsync(List<DBConsumptionEventModel> dbConsumptionEventModels);

        Task<ConsumptionEventListResponseModel> GetConsumptionEventsByDeviceAsync(string deviceSerialNumber, string timestampStart, string timestampEnd);
    }
}
