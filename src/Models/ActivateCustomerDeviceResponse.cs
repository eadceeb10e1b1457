/*
 * Shapes a device activation reply so Newtonsoft can deserialize it.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class ActivateCustomerDeviceResponse
    {
        /// <summary>
        /// The JSON key newDevice fills this property.
        /// </summary>
        [JsonProperty("newDevice")]
        public CustomerDeviceModel CustomerDeviceModel { get; set; }
        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
