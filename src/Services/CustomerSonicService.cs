/*
 * Calls the backend to fetch, activate and delete a user's sonic records. Each call runs inside
 * the registered IRESTService's ExecuteWithRetryAsync and builds its own HttpClient inside the
 * wrapped lambda, with a Bearer header taken from that service's BearerToken. A failed response
 * whose error code equals Constants.unauthenticatedTokenErrorCode, or that has no code, becomes an
 * HttpRequestException. The retry wrapper in RESTService treats that exception as the signal to
 * refresh the token and try once more. Any other error code reaches the caller in the response's
 * ErrorResponseModel.
 */
using Quavefen.Models;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Quavefen.Services
{
    public class CustomerSonicService : ICustomerSonicService
    {

        /// <summary>
        /// Looked up through DependencyService on each access rather than stored. By default Get
        /// returns one shared global instance, so a token refreshed during a retry is the one read
        /// on the next attempt.
        /// </summary>
        public IRESTService RESTService => Xamarin.Forms.DependencyService.Get<IRESTService>();
        /// <summary>
        /// Read from Preferences on every access; it is an empty string when no user ID has been
        /// stored.
        /// </summary>
        private string _userIDPreferences => Xamarin.Essentials.Preferences.Get("userID", string.Empty);

        public CustomerSonicService()
        {
        }

        /// <summary>
        /// Returns the list for the stored user, or a model that holds only ErrorResponseModel when
        /// the backend answers with a non-authentication error code. A successful response with an
        /// empty body deserializes to null, so callers can receive null.
        /// </summary>
        public Task<CustomerSonicListResponseModel> GetCustomerSonicsAsync()
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new HttpClient())
                {
                    // Built inside the lambda so that each attempt, including the one after a
                    // token refresh, reads the current BearerToken.
                    var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", RESTService.BearerToken);

                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;

                    // The user ID is appended as plain text to the endpoint path; with no stored
                    // ID the request goes to the bare endpoint.
                    HttpResponseMessage responseMessage = await httpClient.GetAsync(Constants.getSonicEndpoint + Xamarin.Essentials.Preferences.Get("userID", string.Empty));
                    string responseContent = await responseMessage.Content.ReadAsStringAsync();    

                    CustomerSonicListResponseModel customerSonicListResponse = new CustomerSonicListResponseModel();

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        // An empty or JSON null body gives no code and is retried below; a
                        // non-JSON body throws here, and that exception is not retried.
                        string errorCode = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent)?.Code.ToString();
                        if (!string.IsNullOrEmpty(errorCode))
                        {
                            // Only this code, compared as text after Code.ToString(), marks an
                            // expired token. The thrown exception lets the wrapper refresh and
                            // rerun the whole lambda, which sends a new request.
                            if (errorCode == Constants.unauthenticatedTokenErrorCode)
                            {
                                throw new HttpRequestException();
                            }
                            else
                            {
                                // The body is parsed a second time to keep the full error model;
                                // the returned object then carries only this error and no list
                                // data.
                                customerSonicListResponse.ErrorResponseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                            }
                        }
                        else
                        {
                            throw new HttpRequestException();
                        }
                    }
                    else
                    {
                        try
                        {
                            customerSonicListResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<CustomerSonicListResponseModel>(responseContent);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }

                    return customerSonicListResponse;
                }
            });
        }


        /// <summary>
        /// Registers the sonic with the backend for the stored user. int.Parse on the stored ID
        /// normalizes its text, so "007" is sent as "7". When no ID is stored it throws
        /// FormatException, which is not an HttpRequestException and so is not retried by
        /// RESTService's wrapper.
        /// </summary>
        public Task<ActivateCustomerSonicResponse> ActivateCustomerSonicAsync(DBSonicModel dbSonicModel)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new HttpClient())
                {
                    // Every value, including maxDuration, is sent as a JSON string, escaped by the
                    // serializer.
                    string postCustomerSonicRequest = Newtonsoft.Json.JsonConvert.SerializeObject(new { podID = dbSonicModel.SonicID, deviceSerialNumber = dbSonicModel.DeviceSerialNumber,
                       manufacturerID = dbSonicModel.ManufacturerID, userID = int.Parse(_userIDPreferences).ToString(),
                       flavorCode = dbSonicModel.FlavorCode, strengthCode = dbSonicModel.StrengthCode,
                       usageCode = dbSonicModel.UsageCode, maxDuration = dbSonicModel.MaxDuration.ToString(), statusDate = dbSonicModel.StatusDate });

                    var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", RESTService.BearerToken);

                    var content = new StringContent(postCustomerSonicRequest, Encoding.UTF8, "application/json");
                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;
                    HttpResponseMessage responseMessage = await httpClient.PostAsync(Constants.activateSonicEndpoint, content);
                    string responseContent = await responseMessage.Content.ReadAsStringAsync();

                    ActivateCustomerSonicResponse activateCustomerSonicResponse = new ActivateCustomerSonicResponse();

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        try
                        {
                            activateCustomerSonicResponse.ErrorResponseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                            // A missing model or an empty code throws here. The catch below
                            // rethrows the same exception, so it still reaches the retry wrapper
                            // as an HttpRequestException. Any other code leaves the error model
                            // set, and the method returns it.
                            if (!string.IsNullOrEmpty(activateCustomerSonicResponse.ErrorResponseModel?.Code.ToString()))
                            {
                                if (activateCustomerSonicResponse.ErrorResponseModel.Code.ToString() == Constants.unauthenticatedTokenErrorCode)
                                {
                                    throw new HttpRequestException();
                                }

                            }
                            else
                            {
                                throw new HttpRequestException();
                            }
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }
                    else
                    {
                        try
                        {
                            activateCustomerSonicResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivateCustomerSonicResponse>(responseContent);
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                    }

                    return activateCustomerSonicResponse;
                }
            });

        }

        /// <summary>
        /// Removes the sonic for the stored user by sending an HTTP DELETE whose JSON body holds
        /// the sonic and user IDs; the int.Parse rule from activation applies here too.
        /// </summary>
        public Task<DeleteCustomerSonicResponse> DeleteCustomerSonicAsync(DBSonicModel dbSonicModel)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                using (var httpClient = new HttpClient())
                {
                    string deleteCustomerSonicRequest = Newtonsoft.Json.JsonConvert.SerializeObject(new { podID = dbSonicModel.SonicID, userID = int.Parse(_userIDPreferences).ToString() });

                    var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", RESTService.BearerToken);

                    var content = new StringContent(deleteCustomerSonicRequest, Encoding.UTF8, "application/json");
                    httpClient.BaseAddress = new Uri(Constants.apiBaseUrl);
                    httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;

                    // new Uri(string) accepts only an absolute address, so
                    // Constants.deleteSonicEndpoint must be a full URL. With an absolute
                    // RequestUri, the client's BaseAddress is not applied.
                    var request = new HttpRequestMessage()
                    {
                        Content = content,
                        Method = HttpMethod.Delete,
                        RequestUri = new Uri(Constants.deleteSonicEndpoint)
                    };


                    HttpResponseMessage responseMessage = await httpClient.SendAsync(request);
                    string responseContent = await responseMessage.Content.ReadAsStringAsync();
                    Newtonsoft.Json.JsonConvert.DeserializeObject<DeleteCustomerSonicResponse>(responseContent);
                    DeleteCustomerSonicResponse deleteCustomerSonicResponse = new DeleteCustomerSonicResponse();

                    if (!responseMessage.IsSuccessStatusCode)
                    {

                        string errorCode = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent)?.Code.ToString();
                        // As in the list call, a missing code or the authentication code leads to
                        // a retry, and any other code is returned inside the response.
                        if (!string.IsNullOrEmpty(errorCode))
                        {
                            if (errorCode == Constants.unauthenticatedTokenErrorCode)
                            {
                                deleteCustomerSonicResponse.ErrorResponseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                                throw new HttpRequestException();
                            }
                            else
                            {
                                deleteCustomerSonicResponse.ErrorResponseModel = Newtonsoft.Json.JsonConvert.DeserializeObject<ErrorResponseModel>(responseContent);
                            }
                        }
                        else
                        {
                            throw new HttpRequestException();
                        }
                    }
                    else
                    {
                        // A successful body replaces the empty response object; an empty body
                        // yields null.
                        deleteCustomerSonicResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<DeleteCustomerSonicResponse>(responseContent);
                    }

                    return deleteCustomerSonicResponse;
                }
            });

        }
    }
}
