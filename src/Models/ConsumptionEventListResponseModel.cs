/*
 * Holds consumption events read from the "neb_consumption_event" JSON key, plus an error as plain
 * text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class ConsumptionEventListResponseModel
    {
        [JsonProperty("neb_consumption_event")]
        public List<ConsumptionEventModel> ConsumptionEventModels { get; set; }

        public string ErrorResponseModel { get; set; }
    }
}
