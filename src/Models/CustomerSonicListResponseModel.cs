/*
 * Deserializes the "pods" JSON array into CustomerSonicModel entries, with a structured error
 * model beside it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class CustomerSonicListResponseModel
    {
        [JsonProperty("pods")]
        public List<CustomerSonicModel> CustomerSonicModels { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
