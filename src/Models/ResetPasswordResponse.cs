/*
 * Holds the token returned from a password reset, plus an error model.
 */
namespace Quavefen.Models
{
    public class ResetPasswordResponse
    {
        public string Token { get; set; }

        public ErrorResponseModel ErrorResponseModel { get; set; }
    }
}
