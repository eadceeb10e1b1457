using System;
using System.Threading.Tasks;
using Quavefen.Models;

namespace Quavefen.Services
{
    /// <summary>
    /// Login, password reset and token refresh against the back end; registered in App.
    /// </summary>
    public interface IRESTService
    {
        string BearerToken { get; set; }

        Task<TResponse> ExecuteWithRetryAsync<TResponse>(Func<Task<TResponse>> webApiCallMethod);

        Task<UserModel> LoginWithCredentialsAsync(UserFormModel userFormModel);

        Task<InitiatePasswordResetResponse> InitiatePasswordResetAsync(string email);

        Task<ResetPasswordResponse> ResetPasswordAsync(ResetPasswordFormModel resetPasswordFormModel);
    }
}
