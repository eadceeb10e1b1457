/*
 * Deserializes the "devices" JSON array into customer device models, alongside a structured error
 * model.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class CustomerDeviceListResponseModel
    {
        [JsonProperty("devices")]
        public List<CustomerDeviceModel> CustomerDeviceModels { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
