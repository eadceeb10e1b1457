/*
 * Holds an issued token string, plus an error model.
 */
using Newtonsoft.Json;

namespace Quavefen.Models
{
    public class TokenResponseModel
    {
        public string Token { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
