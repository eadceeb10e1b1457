/*
 * Calls the REST API for the stored user's devices: listing, activating, updating the firmware
 * version, deleting, and fetching the current firmware version. Each method runs inside
 * RESTService.ExecuteWithRetryAsync and builds a new HttpClient with the API base address. Except
 * for the firmware lookup, each also adds a Bearer header from RESTService.BearerToken. After a
 * send, the body is read as a string. For the four authorized calls, a non-success body is parsed
 * as ErrorResponseModel: the unauthenticated code, or no code at all, is thrown as
 * HttpRequestException, and any other code is kept on the response's ErrorResponseModel. A
 * successful body is deserialized whole into the method's response type.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Quavefen.Models;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.Services
{
    public class CustomerDeviceService : ICustomerDeviceService
    {
        /// <summary>
        /// Looked up through DependencyService on each access. The same instance also supplies
        /// BearerToken.
        /// </summary>
        public IRESTService RESTService => DependencyService.Get<IRESTService>();

        /// <summary>
        /// Empty when no user ID is stored. In that case the int.Parse calls below throw
        /// FormatException before any request is sent.
        /// </summary>
        string _userIDPreferences => Preferences.Get("userID", string.Empty);

        public CustomerDeviceService()
        {
        }

        /// <summary>
        /// Lists the devices registered to the stored user.
        /// </summary>
        public Task<CustomerDeviceListResponseModel> GetCustomerDevicesAsync()
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    // The token is read when the lambda runs, so each run of the lambda picks up
                    // whatever BearerToken holds at that moment.
                    var authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", RESTService.BearerToken);

                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = authorization;

                    // The user ID is appended as text to the endpoint path. With no stored ID, the
                    // bare endpoint is requested.
                    var responseMessage = await httpClient.GetAsync(Constants.getDeviceEndpoint + Preferences.Get("userID", string.Empty));
                    var content = await responseMessage.Content.ReadAsStringAsync();

                    var customerDevices = new CustomerDeviceListResponseModel();

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        // An empty or JSON null body gives no code, which is thrown below as
                        // HttpRequestException.
                        var error = JsonConvert.DeserializeObject<ErrorResponseModel>(content)?.Code.ToString();
                        if (!string.IsNullOrEmpty(error))
                        {
                            // The unauthenticated code is not stored on the result. Throwing
                            // passes it to ExecuteWithRetryAsync instead of returning it to the
                            // caller.
                            if (error == Constants.unauthenticatedTokenErrorCode)
                            {
                                throw new System.Net.Http.HttpRequestException();
                            }

                            // The body is deserialized a second time, this time keeping the whole
                            // error object instead of only its code.
                            customerDevices.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(content);
                        }
                        else
                        {
                            throw new System.Net.Http.HttpRequestException();
                        }
                    }
                    else
                    {
                        // A body of JSON null, or an empty body, deserializes to null, so the
                        // caller can receive null instead of the empty model created above.
                        customerDevices = JsonConvert.DeserializeObject<CustomerDeviceListResponseModel>(content);
                    }

                    return customerDevices;
                }
            });
        }

        /// <summary>
        /// Registers a device with the server. It sends the values the device reported over BLE,
        /// the stored user ID and the code of the device's SKU model. A null SkuModel throws before
        /// any request is made.
        /// </summary>
        public Task<ActivateCustomerDeviceResponse> ActivateCustomerDeviceAsync(BLEDeviceModel bleDeviceModel)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    // The values the device reports are escaped by the serializer. userID is
                    // round-tripped through int.Parse, which throws when it is empty or non-numeric.
                    var jsonString = JsonConvert.SerializeObject(new { serialNumber = bleDeviceModel.SerialNumber, firmwareVersion = bleDeviceModel.FirmwareVersion,
                        hardwareVersion = bleDeviceModel.HardwareVersion, uuid = bleDeviceModel.Uuid, userID = int.Parse(_userIDPreferences).ToString(), SKU = bleDeviceModel.SkuModel.Code });

                    var authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", RESTService.BearerToken);
                    var content = new System.Net.Http.StringContent(jsonString, Encoding.UTF8, "application/json");
                    // BaseAddress lets the activate endpoint resolve against apiBaseUrl when it is
                    // relative.
                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = authorization;

                    var responseMessage = await httpClient.PostAsync(Constants.activateDeviceEndpoint, content);
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();

                    var customerDeviceResponse = new ActivateCustomerDeviceResponse();

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        // Same handling as in GetCustomerDevicesAsync: the unauthenticated code or
                        // a missing code is thrown, and any other error is stored.
                        var error = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent)?.Code.ToString();
                        if (!string.IsNullOrEmpty(error))
                        {
                            if (error == Constants.unauthenticatedTokenErrorCode)
                            {
                                throw new System.Net.Http.HttpRequestException();
                            }

                            customerDeviceResponse.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                        }
                        else
                        {
                            throw new System.Net.Http.HttpRequestException();
                        }
                    }
                    else
                    {
                        customerDeviceResponse = JsonConvert.DeserializeObject<ActivateCustomerDeviceResponse>(responseContent);
                    }

                    return customerDeviceResponse;
                }
            });
        }

        /// <summary>
        /// Reports a new firmware version for a device by posting only the serial number and the
        /// version. The anonymous property takes its JSON name, firmwareVersion, from the
        /// parameter.
        /// </summary>
        public Task<PatchCustomerDeviceResponse> PatchCustomerDeviceAsync(DBDeviceModel dbDeviceModel, string firmwareVersion)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    var jsonString = JsonConvert.SerializeObject(new { serialNumber = dbDeviceModel.SerialNumber, firmwareVersion });

                    var authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", RESTService.BearerToken);
                    var content = new System.Net.Http.StringContent(jsonString, Encoding.UTF8, "application/json");
                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = authorization;

                    // Sent as POST, not PATCH, to the patch endpoint.
                    var responseMessage = await httpClient.PostAsync(Constants.patchDeviceEndpoint, content);
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();

                    var customerDeviceResponse = new PatchCustomerDeviceResponse();

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        var error = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent)?.Code.ToString();
                        if (!string.IsNullOrEmpty(error))
                        {
                            if (error == Constants.unauthenticatedTokenErrorCode)
                            {
                                throw new System.Net.Http.HttpRequestException();
                            }

                            customerDeviceResponse.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                        }
                        else
                        {
                            throw new System.Net.Http.HttpRequestException();
                        }
                    }
                    else
                    {
                        customerDeviceResponse = JsonConvert.DeserializeObject<PatchCustomerDeviceResponse>(responseContent);
                    }

                    return customerDeviceResponse;
                }
            });
        }

        /// <summary>
        /// Removes the device from the stored user's account. The body carries the serial number,
        /// and the user ID under the lowercase key userid.
        /// </summary>
        public Task<DeleteCustomerDeviceResponse> DeleteCustomerDeviceAsync(DBDeviceModel dbDeviceModel)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    var jsonString = JsonConvert.SerializeObject(new { serialNumber = dbDeviceModel.SerialNumber, userid = int.Parse(_userIDPreferences).ToString() });

                    var authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", RESTService.BearerToken);
                    var content = new System.Net.Http.StringContent(jsonString, Encoding.UTF8, "application/json");
                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = authorization;

                    // HttpClient.DeleteAsync takes no content, so the request is built by hand to
                    // send a JSON body with DELETE. RequestUri is built from the endpoint string
                    // on its own rather than through BaseAddress.
                    var request = new System.Net.Http.HttpRequestMessage
                    {
                        Content = content,
                        Method = System.Net.Http.HttpMethod.Delete,
                        RequestUri = new Uri(Constants.deleteDeviceEndpoint)
                    };

                    var responseMessage = await httpClient.SendAsync(request);
                    var responseContent = await responseMessage.Content.ReadAsStringAsync();

                    var customerDeviceResponse = new DeleteCustomerDeviceResponse();

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        var error = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent)?.Code.ToString();
                        if (!string.IsNullOrEmpty(error))
                        {
                            if (error == Constants.unauthenticatedTokenErrorCode)
                            {
                                customerDeviceResponse.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                                throw new System.Net.Http.HttpRequestException();
                            }

                            customerDeviceResponse.ErrorResponseModel = JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                        }
                        else
                        {
                            // A non-success status without a readable error code is thrown rather
                            // than stored.
                            throw new System.Net.Http.HttpRequestException();
                        }
                    }
                    else
                    {
                        customerDeviceResponse = JsonConvert.DeserializeObject<DeleteCustomerDeviceResponse>(responseContent);
                    }

                    return customerDeviceResponse;
                }
            });
        }

        /// <summary>
        /// Fetches the current firmware version without an Authorization header.
        /// </summary>
        public Task<GetCurrentFirmwareVersionDeviceResponse> GetCurrentFirmwareVersionDeviceAsync()
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new System.Net.Http.HttpClient())
                {
                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);

                    var responseMessage = await httpClient.GetAsync(Constants.currentVersionEndpoint);
                    var content = await responseMessage.Content.ReadAsStringAsync();

                    var getCurrentFirmwareVersionDeviceResponse = new GetCurrentFirmwareVersionDeviceResponse();

                    // Any non-success status is thrown without reading an error code, so this
                    // method never returns an error model.
                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        throw new System.Net.Http.HttpRequestException();
                    }
                    else
                    {
                        // As in the other methods, a JSON null or empty body gives a null result
                        // instead of the model created above.
                        getCurrentFirmwareVersionDeviceResponse = JsonConvert.DeserializeObject<GetCurrentFirmwareVersionDeviceResponse>(content);
                    }

                    return getCurrentFirmwareVersionDeviceResponse;
                }
            });
        }
    }
}
