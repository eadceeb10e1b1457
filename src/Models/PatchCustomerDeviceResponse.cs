/*
 * Reads the updated device from the "newDevice" JSON key, alongside an error model.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class PatchCustomerDeviceResponse
    {
        [JsonProperty("newDevice")]
        public CustomerDeviceModel CustomerDeviceModel { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
