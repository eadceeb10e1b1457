/*
 * Talks to the backend's authentication endpoints and supplies ExecuteWithRetryAsync, a retry
 * wrapper for other API calls. One HttpClient, whose base address is set in the constructor, sends
 * the login, password-reset and token-refresh requests. BearerToken holds the current token: it
 * starts from Preferences and is replaced after a credential login or a successful refresh. When a
 * wrapped call throws HttpRequestException, the wrapper refreshes the token through
 * TryLoginWithTokenAsync and runs the call once more. A static flag makes concurrent retries share
 * one refresh: the first caller posts to the refresh endpoint and the others wait for it.
 */
using Acr.UserDialogs;
using Newtonsoft.Json;
using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.Resources;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using XamEffects;

namespace Quavefen.Services
{
    public class RESTService : IRESTService
    {
        #region Private Variable 

        private string _bearerToken;
        /// <summary>
        /// Shared by every method here. The Authorization header set during a token refresh stays
        /// on this client, so later login and password-reset posts also carry it.
        /// </summary>
        readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Static, so all instances share it: 1 while a token refresh is running, 0 otherwise.
        /// </summary>
        private static int _refreshTokenEntered;

        #endregion

        #region Public Properties

        public string BearerToken
        {
            get { return _bearerToken; }
            set { _bearerToken = value; }
        }

        #endregion

        #region Constructor

        public RESTService()
        {
            _httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
            _bearerToken = Preferences.Get("bearerToken", string.Empty);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Execute the web api with retry if fails.
        /// </summary>
        public async Task<TResponse> ExecuteWithRetryAsync<TResponse>(Func<Task<TResponse>> webApiCallMethod)
        {
            bool isRetry = false;
            // Each attempt adds one before calling. The first call therefore sees 2, and a failure
            // leads to a retry; the second sees 3, and a failure is rethrown. That allows at most
            // two calls and one refresh per request.
            int attemptsCounter = 1;

            TResponse responseModel;

            while (true)
            {
                if (isRetry)
                {
                    // The refresh result is ignored; the second attempt runs whether or not a new
                    // token was obtained.
                    await TryLoginWithTokenAsync();
                }

                // Only an HttpRequestException from the call leads to a retry; any other exception
                // goes straight to the caller.
                try
                {
                    attemptsCounter++;
                    responseModel = await webApiCallMethod();
                }
                catch (HttpRequestException)
                {
                    if (attemptsCounter > 2)
                    {
                        throw;
                    }
                    isRetry = true;
                    continue;
                }
                catch (Exception)
                {
                    throw;
                }

                break;
            }

            return responseModel;
        }

        /// <summary>
        /// Login with credentials.
        /// </summary>
        public async Task<UserModel> LoginWithCredentialsAsync(UserFormModel userFormModel)
        {
            try
            {
                // The loading overlay is hidden in the finally block, after a fixed 500 ms pause
                // that every call goes through, failures included.
                UserDialogs.Instance.ShowLoading(AppResources.Loading);

                var content = new StringContent(JsonConvert.SerializeObject(new { username = userFormModel.Email.Value, password = userFormModel.Password.Value }), Encoding.UTF8, "application/json");

                HttpResponseMessage response = await _httpClient.PostAsync(Constants.loginEndpoint, content);
                string loginResponse = await response.Content.ReadAsStringAsync();

                UserModel loginUserModel = JsonConvert.DeserializeObject<UserModel>(loginResponse);

                // Only a 200 with a token stores the user ID and both tokens in Preferences and
                // updates BearerToken. A 401 returns the parsed model without storing anything,
                // and any other status returns null. If the body parses to null on a 200, reading
                // Token throws, and the catch shows a toast and returns null.
                if (response.StatusCode == HttpStatusCode.OK && loginUserModel.Token != null)
                {
                    Preferences.Set("userID", loginUserModel.UserInfo.ID);
                    Preferences.Set("bearerToken", loginUserModel.Token);
                    Preferences.Set("magentoCustomerToken", loginUserModel.MagentoCustomerToken);
                    this.BearerToken = loginUserModel.Token;

                    return loginUserModel;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                { 
                   return loginUserModel;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                UserDialogs.Instance.ErrorToast(e.Message, TimeSpan.FromMilliseconds(Constants.durationToast));
                return null;
            }
            finally
            {
                await Task.Delay(500);
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Initiate password reset request.
        /// </summary>
        public async Task<InitiatePasswordResetResponse> InitiatePasswordResetAsync(string email)
        {

            InitiatePasswordResetResponse initiatePasswordResetResponse = new InitiatePasswordResetResponse();

            try
            {

                var content = new StringContent(JsonConvert.SerializeObject(new { email, source = Constants.sourceInitiatePasswordReset }), Encoding.UTF8, "application/json");

                HttpResponseMessage response = await _httpClient.PostAsync(Constants.initiatePasswordResetEndpoint, content);
                string responseContent = await response.Content.ReadAsStringAsync();

                // Only 200 counts as success; any other status, including other 2xx codes, is read
                // as an error model.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    initiatePasswordResetResponse = JsonConvert.DeserializeObject<InitiatePasswordResetResponse>(responseContent);
                }
                else
                {
                    initiatePasswordResetResponse.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                }

                return initiatePasswordResetResponse;

            }
            catch (Exception e)
            {
                // On an exception the response carries its message as the error model.
                initiatePasswordResetResponse.ErrorResponseModel = new ErrorResponseModel { Message = e.Message };
                return initiatePasswordResetResponse;
            }
        }

        /// <summary>
        /// Reset password.
        /// </summary>
        public async Task<ResetPasswordResponse> ResetPasswordAsync(ResetPasswordFormModel resetPasswordFormModel)
        {

            ResetPasswordResponse resetPasswordResponse = new ResetPasswordResponse();

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(new { requestID = resetPasswordFormModel.RequestID, token = resetPasswordFormModel.Token, newPassword = resetPasswordFormModel.Password.Value }), Encoding.UTF8, "application/json");

                HttpResponseMessage response = await _httpClient.PostAsync(Constants.resetPasswordEndpoint, content);
                string responseContent = await response.Content.ReadAsStringAsync();

                // Same rule as the reset request: a 200 fills the whole response, any other status
                // fills only ErrorResponseModel, and an exception becomes an error model carrying
                // its message.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    resetPasswordResponse = JsonConvert.DeserializeObject<ResetPasswordResponse>(responseContent);
                }
                else
                {
                    resetPasswordResponse.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                }

                return resetPasswordResponse;

            }
            catch (Exception e)
            {
                resetPasswordResponse.ErrorResponseModel = new ErrorResponseModel { Message = e.Message };
                return resetPasswordResponse;
            }
        }
        #endregion

        #region Token Management

        /// <summary>
        /// Try to login with token.
        /// </summary>
        private async Task<bool> TryLoginWithTokenAsync()
        {
            try
            {
                // The first caller to change the flag from 0 to 1 performs the refresh and then
                // resets the flag to 0; callers that arrive meanwhile take the else branch.
                if (Interlocked.CompareExchange(ref _refreshTokenEntered, 1, 0) == 0)
                {
                    var isrefreshed = await LoginWithTokenAsync();
                    Interlocked.Exchange(ref _refreshTokenEntered, 0);
                    return isrefreshed;
                }
                else
                {
                    // Waiting callers poll every 100 ms and return true once the flag clears,
                    // without learning whether the refresh succeeded.
                    while (_refreshTokenEntered == 1)
                    {
                        await Task.Delay(100);
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                // Clears the flag if anything above throws, so a value left at 1 cannot block
                // later refreshes.
                Interlocked.Exchange(ref _refreshTokenEntered, 0);
                throw;
            }
        }

        /// <summary>
        /// Login with token.
        /// </summary>
        private async Task<bool> LoginWithTokenAsync()
        {
            try
            {
                // Reads the token from Preferences, not from BearerToken.
                var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", Preferences.Get("bearerToken", string.Empty));
                _httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;

                // Posts with no body. On a 200 the returned token replaces both the stored
                // preference and BearerToken; any other status, or an exception, yields false.
                HttpResponseMessage response = await _httpClient.PostAsync(Constants.refreshTokenEndpoint, null);
                string tokenResponse = await response.Content.ReadAsStringAsync();

                TokenResponseModel tokenResponseModel = new TokenResponseModel();

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    tokenResponseModel = JsonConvert.DeserializeObject<TokenResponseModel>(tokenResponse);
                    Preferences.Set("bearerToken", tokenResponseModel.Token);
                    this.BearerToken = tokenResponseModel.Token;
                    return true;
                }
                else
                {
                    tokenResponseModel.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(tokenResponse);
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
