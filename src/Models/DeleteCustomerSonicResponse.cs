/*
 * Carries the serial number from a sonic deletion and an error model.
 */
namespace Quavefen.Models
{
    public class DeleteCustomerSonicResponse
    {
        public string SerialNumber { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
