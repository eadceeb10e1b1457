/*
 * Maps one pod record from JSON: flavor, strength and usage codes, duration against a maximum
 * duration, manufacturer, owner and status date.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class CustomerSonicModel
    {
        [JsonProperty("flavorCode")]
        public string FlavorCode { get; set; }

        [JsonProperty("strengthCode")]
        public string StrengthCode { get; set; }

        [JsonProperty("usageCode")]
        public string UsageCode { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }

        [JsonProperty("maxDuration")]
        public int MaxDuration { get; set; }

        [JsonProperty("manufacturerId")]
        public string ManufacturerID { get; set; }

        /// <summary>
        /// Reads the same "podId" key that ConsumptionEventModel maps to its SonicID.
        /// </summary>
        [JsonProperty("podId")]
        public string SonicID { get; set; }

        [JsonProperty("userID")]
        public int UserID { get; set; }

        [JsonProperty("statusDate")]
        public string StatusDate { get; set; }

        /// <summary>
        /// Bound to a snake_case key, unlike the camelCase keys of the other properties here.
        /// </summary>
        [JsonProperty("device_sn_activation")]
        public string DeviceSerialNumberActivation { get; set; }
    }
}
