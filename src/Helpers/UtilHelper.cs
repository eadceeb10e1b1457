using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quavefen.Models;
using Quavefen.Services;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.Helpers
{
    /// <summary>
    /// Small helpers shared by pages and view models: file checksum, range clamp, camera
    /// permission and the push-token registration with the back end.
    /// </summary>
    public static class UtilHelper
    {
        #region Methods

        /// <summary>
        /// MD5 of the file's bytes as lower-case hex, the form the back end gives for firmware;
        /// null when there is no such file.
        /// </summary>
        public static string CalculateMD5(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Clamps the value to [min, max].
        /// </summary>
        public static int LimitToRange(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Asks for the camera permission unless it is already granted.
        /// </summary>
        public static async Task<PermissionStatus> CheckAndRequestCameraPermission()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (status == PermissionStatus.Granted)
            {
                return status;
            }
            return await Permissions.RequestAsync<Permissions.Camera>();
        }

        /// <summary>
        /// Registers this phone's push token for the signed-in user, or updates it. Sends
        /// <c>{token, userID, platform}</c> with the bearer token; the unauthenticated code goes to
        /// the retry wrapper, any other error comes back in ErrorResponseModel.
        /// </summary>
        public static Task<RegisterOrUpdateDeviceResponse> RegisterOrUpdateDeviceAsync()
        {
            var restService = DependencyService.Get<IRESTService>();
            return restService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new HttpClient())
                {
                    var jsonString = JsonConvert.SerializeObject(new { token = App.FirebaseToken, userID = Preferences.Get("userID", string.Empty), platform = Device.RuntimePlatform });
                    var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", restService.BearerToken);

                    var responseMessage = await httpClient.PostAsync(Constants.registerOrUpdateDeviceEndpoint, content);
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();

                    if (responseMessage.IsSuccessStatusCode)
                    {
                        return JsonConvert.DeserializeObject<RegisterOrUpdateDeviceResponse>(responseContent);
                    }

                    var errorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                    if (errorResponseModel == null || errorResponseModel.Code.ToString() == Constants.unauthenticatedTokenErrorCode)
                    {
                        throw new HttpRequestException();
                    }
                    return new RegisterOrUpdateDeviceResponse { ErrorResponseModel = errorResponseModel };
                }
            });
        }

        #endregion
    }
}
