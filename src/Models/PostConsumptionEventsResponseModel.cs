/*
 * Reports a consumption-events post's error only as a plain message string.
 */
namespace Quavefen.Models
{
    public class PostConsumptionEventsResponseModel
    {
        public string ErrorResponseMessage { get; set; }
    }
}
