/*
 * Carries a deleted customer device's serial number and an error model.
 */
namespace Quavefen.Models
{
    public class DeleteCustomerDeviceResponse
    {
        public string SerialNumber { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
