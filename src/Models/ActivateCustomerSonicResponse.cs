/*
 * Shapes a Sonic activation reply so Newtonsoft can deserialize it.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class ActivateCustomerSonicResponse
    {
        /// <summary>
        /// The JSON key newPod fills this property, not a key matching its name.
        /// </summary>
        [JsonProperty("newPod")]
        public CustomerSonicModel CustomerSonicModel { get; set; }
        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
