/*
 * Holds the request ID from starting a password reset, plus an error model.
 */
namespace Quavefen.Models
{
    public class InitiatePasswordResetResponse
    {
        public string RequestID { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
