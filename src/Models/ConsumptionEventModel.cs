/*
 * Maps one consumption event from JSON with Newtonsoft attributes, renaming keys: "podId" fills
 * SonicID and "id" fills BackendID. Its fields match DBConsumptionEventModel's, apart from that
 * type's local key and sync flag.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class ConsumptionEventModel
    {
        [JsonProperty("podId")]
        public string SonicID { get; set; }
        
        [JsonProperty("deviceSerialNumber")]
        public string DeviceSerialNumber { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [JsonProperty("duration")]
        public int Duration { get; set; }

        [JsonProperty("userID")]
        public int UserID { get; set; }

        [JsonProperty("id")]
        public string BackendID { get; set; }
    }
}
