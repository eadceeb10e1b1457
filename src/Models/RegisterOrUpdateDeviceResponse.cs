/*
 * Reads the "updatedOrCreated" JSON value as a string, alongside a structured error model.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class RegisterOrUpdateDeviceResponse
    {
        [JsonProperty("updatedOrCreated")]
        public string UpdatedOrCreated { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
