using System.Threading.Tasks;
using Quavefen.Models;

namespace Quavefen.Services
{
    /// <summary>
    /// The customer's devices and the current firmware on the back end; registered in App.
    /// </summary>
    public interface ICustomerDeviceService
    {
        Task<CustomerDeviceListResponseModel> GetCustomerDevicesAsync();

        Task<ActivateCustomerDeviceResponse> ActivateCustomerDeviceAsync(BLEDeviceModel bleDeviceModel);

        Task<PatchCustomerDeviceResponse> PatchCustomerDeviceAsync(DBDeviceModel dbDeviceModel, string firmwareVersion);

        Task<DeleteCustomerDeviceResponse> DeleteCustomerDeviceAsync(DBDeviceModel dbDeviceModel);

        Task<GetCurrentFirmwareVersionDeviceResponse> GetCurrentFirmwareVersionDeviceAsync();
    }
}
