/*
 * Writes usage events to a GraphQL endpoint and reads them back for one device and the stored
 * user. Both write methods copy each DBConsumptionEventModel into a ConsumptionEventModel, splice
 * its fields into an insert_neb_consumption_event mutation string and send it. The read method
 * sends a query with variables and, after an error-free response, stamps the device's local record
 * with the sync time. Every method builds a fresh HttpClient and GraphQLHttpClient inside the
 * lambda it hands to RESTService.ExecuteWithRetryAsync, so each run of that lambda sends with new
 * clients.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using GraphQL;
using GraphQL.Client.Abstractions.Websocket;
using GraphQL.Client.Http;
using GraphQL.Client.Serializer.Newtonsoft;
using Newtonsoft.Json;
using Quavefen.Extensions;
using Quavefen.Models;
using Quavefen.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Quavefen.Services
{
    /// <summary>
    /// Sends usage events to the GraphQL endpoint and reads them back per device. Every call runs
    /// through RESTService.ExecuteWithRetryAsync, so a thrown exception can lead to a retry, while
    /// a caught one shows a toast and returns a model that carries its message.
    /// </summary>
    public class ConsumptionService : IConsumptionService
    {

        /// <summary>
        /// Resolved through DependencyService on every access rather than held in a field, so it
        /// returns whatever implementation is registered at call time.
        /// </summary>
        public IRESTService RESTService => DependencyService.Get<IRESTService>();

        /// <summary>
        /// Read from Preferences on each access. An unset key yields an empty string, which
        /// int.Parse rejects with a FormatException wherever this value is parsed.
        /// </summary>
        string _userIDPreferences => Preferences.Get("userID", string.Empty);
        public ConsumptionService()
        {
        }

        /// <summary>
        /// Sends all given events in one mutation. Two events give an objects list of
        /// "[{...},{...}]". An empty list gives "[]", and the request is still sent.
        /// </summary>
        public Task<PostConsumptionEventsResponseModel> PostConsumptionEventsAsync(List<DBConsumptionEventModel> dbConsumptionEventModels)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                var consumptionEvents = new List<ConsumptionEventModel>();
                foreach (var dbEvent in dbConsumptionEventModels)
                {
                    var consumptionEvent = new ConsumptionEventModel()
                    {
                        DeviceSerialNumber = dbEvent.DeviceSerialNumber,
                        Duration = dbEvent.Duration,
                        SonicID = dbEvent.SonicID,
                        Timestamp = dbEvent.Timestamp,
                        UserID = dbEvent.UserID
                    };

                    consumptionEvents.Add(consumptionEvent);
                }

                var options = new GraphQLHttpClientOptions
                {
                    EndPoint = new Uri(Constants.apiGraphQLBaseUrl),
                };

                // The handler is passed to the HttpClient, which disposes it along with the client
                // when the using declaration ends with the lambda.
                var httpMessageHandler = new HttpClientHandler();

                using var httpClient = new System.Net.Http.HttpClient(httpMessageHandler);

                var graphQLClient = new GraphQLHttpClient(options, new NewtonsoftJsonSerializer(), httpClient);

                // The auth header goes on the HttpClient's default headers, so it is sent with
                // every request this client makes.
                graphQLClient.HttpClient.DefaultRequestHeaders.Add(Constants.headerKeyNameAuth, Constants.keyAuth);

                // The mutation is built as text, not with GraphQL variables. String fields go
                // through JsonConvert.ToString, which wraps them in double quotes and escapes
                // quotes and backslashes, so a serial such as A"1 becomes "A\"1" in the query.
                // Duration and userID are written with ToString, and Timestamp is concatenated as
                // it is.
                var queryString = "mutation AddNebEvent { insert_neb_consumption_event(objects: [";

                foreach (var consumptionEvent in consumptionEvents)
                {
                    queryString += "{deviceSerialNumber:" + JsonConvert.ToString(consumptionEvent.DeviceSerialNumber) + ",duration:" + consumptionEvent.Duration.ToString()
                        + ",podId:" + JsonConvert.ToString(consumptionEvent.SonicID) + ",timestamp:" + consumptionEvent.Timestamp + ",userID:"
                        + consumptionEvent.UserID.ToString() + "}";

                    // A comma goes after every object except the last, so the list has no trailing
                    // comma. With three events, commas follow only the first and the second.
                    if (consumptionEvents.IndexOf(consumptionEvent) != (consumptionEvents.Count - 1))
                    {
                        queryString += ",";
                    }
                }

                // The selection set asks the server to echo the inserted rows, but the response is
                // read as object and only its Errors are inspected.
                queryString += "]) { returning { created_at deviceSerialNumber duration id podId timestamp updated_at userID }}}";

                var graphQLRequest = new GraphQLRequest
                {
                    Query = queryString,
                    OperationName = "AddNebEvent"
                };

                var postConsumptionEventsResponseModel = new PostConsumptionEventsResponseModel();

                try
                {
                    // The exception is caught here and never reaches the retry wrapper, so network
                    // failures are not retried. The caller gets its message as ErrorResponseMessage.
                    GraphQLResponse<object> response = await graphQLClient.SendQueryAsync<object>(graphQLRequest);

                    // Only the first GraphQL error message is kept and any further errors are
                    // dropped. When Errors is null, the model goes back with ErrorResponseMessage
                    // unset.
                    if (response.Errors != null)
                    {
                        postConsumptionEventsResponseModel.ErrorResponseMessage = response.Errors[0].Message;
                    }
                    return postConsumptionEventsResponseModel;
                }
                catch (Exception e)
                {
                    // The toast is shown before returning, so the user sees it even though the
                    // caller gets an ordinary result rather than an exception.
                    UserDialogs.Instance.ErrorToast(AppResources.ConsumptionEventsError, TimeSpan.FromMilliseconds(Constants.durationToast));
                    postConsumptionEventsResponseModel.ErrorResponseMessage = e.Message;
                    return postConsumptionEventsResponseModel;
                }
            });
        }

        /// <summary>
        /// Single-event form of PostConsumptionEventsAsync. It sends the same mutation with exactly
        /// one object in the list, so it needs no comma handling.
        /// </summary>
        public Task<PostConsumptionEventsResponseModel> PostConsumptionEventAsync(DBConsumptionEventModel dbConsumptionEventModel)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                var consumptionEvent = new ConsumptionEventModel()
                {
                    DeviceSerialNumber = dbConsumptionEventModel.DeviceSerialNumber,
                    Duration = dbConsumptionEventModel.Duration,
                    SonicID = dbConsumptionEventModel.SonicID,
                    Timestamp = dbConsumptionEventModel.Timestamp,
                    UserID = dbConsumptionEventModel.UserID
                };

                var options = new GraphQLHttpClientOptions
                {
                    EndPoint = new Uri(Constants.apiGraphQLBaseUrl),
                };

                var httpMessageHandler = new HttpClientHandler();

                using var httpClient = new System.Net.Http.HttpClient(httpMessageHandler);

                var graphQLClient = new GraphQLHttpClient(options, new NewtonsoftJsonSerializer(), httpClient);

                graphQLClient.HttpClient.DefaultRequestHeaders.Add(Constants.headerKeyNameAuth, Constants.keyAuth);

                var queryString = "mutation AddNebEvent { insert_neb_consumption_event(objects: [";

                queryString += "{deviceSerialNumber:" + JsonConvert.ToString(consumptionEvent.DeviceSerialNumber) + ",duration:" + consumptionEvent.Duration.ToString()
                    + ",podId:" + JsonConvert.ToString(consumptionEvent.SonicID) + ",timestamp:" + consumptionEvent.Timestamp + ",userID:"
                    + consumptionEvent.UserID.ToString() + "}";

                queryString += "]) { returning { created_at deviceSerialNumber duration id podId timestamp updated_at userID }}}";

                var graphQLRequest = new GraphQLRequest
                {
                    Query = queryString,
                    OperationName = "AddNebEvent"
                };
                
                var postConsumptionEventsResponseModel = new PostConsumptionEventsResponseModel();

                try
                {
                    // As in the batch method, the try turns any exception from sending into a
                    // toast and an error message, so it does not leave the lambda.
                    GraphQLResponse<object> response = await graphQLClient.SendQueryAsync<object>(graphQLRequest);

                    if (response.Errors != null)
                    {
                        postConsumptionEventsResponseModel.ErrorResponseMessage = response.Errors[0].Message;
                    }
                    return postConsumptionEventsResponseModel;
                }
                catch (Exception e)
                {
                    UserDialogs.Instance.ErrorToast(AppResources.ConsumptionEventsError, TimeSpan.FromMilliseconds(Constants.durationToast));
                    postConsumptionEventsResponseModel.ErrorResponseMessage = e.Message;
                    return postConsumptionEventsResponseModel;
                }
            });
        }

        /// <summary>
        /// Returns the events for one device whose timestamp is after timestampStart and at or
        /// before timestampEnd and whose userID matches the stored user. With a start of 100 and an
        /// end of 200, an event at 200 is included and one at 100 is not.
        /// </summary>
        public Task<ConsumptionEventListResponseModel> GetConsumptionEventsByDeviceAsync(string deviceSerialNumber, string timestampStart, string timestampEnd)
        {
            return RESTService.ExecuteWithRetryAsync(async () =>
            {
                var options = new GraphQLHttpClientOptions
                {
                    EndPoint = new Uri(Constants.apiGraphQLBaseUrl),
                };

                var httpMessageHandler = new HttpClientHandler();

                using var httpClient = new System.Net.Http.HttpClient(httpMessageHandler);

                var graphQLClient = new GraphQLHttpClient(options, new NewtonsoftJsonSerializer(), httpClient);

                graphQLClient.HttpClient.DefaultRequestHeaders.Add(Constants.headerKeyNameAuth, Constants.keyAuth);

                // The three int.Parse calls in Variables run before the try. An empty or
                // non-numeric timestamp or user ID, or one outside Int32 range, therefore throws
                // out of the lambda to ExecuteWithRetryAsync, and no toast is shown.
                var graphQLRequest = new GraphQLRequest
                {
                    Query = @"
			            query NebEventParamDevice($deviceSN: String!, $ts1: bigint , $ts2: bigint, $userID: bigint) {
                            neb_consumption_event(
                                where: {
                                    deviceSerialNumber: { _eq: $deviceSN}
                                _and: [
                                    { timestamp: { _gt: $ts1} },
                                    { timestamp: { _lte: $ts2} },
                                    { userID: { _eq: $userID} }
                                ]}
                            ) {
                                id
                                podId
                                deviceSerialNumber
                                userID
                                duration
                                timestamp
                            }}",
                    OperationName = "NebEventParamDevice",
                    Variables = new { deviceSN = deviceSerialNumber, ts1 = int.Parse(timestampStart), ts2 = int.Parse(timestampEnd), userID = int.Parse(_userIDPreferences) }
                };

                var consumptionEventListResponseModel = new ConsumptionEventListResponseModel();

                try
                {
                    // The response data is deserialized straight into
                    // ConsumptionEventListResponseModel, and its ConsumptionEventModels is then
                    // copied onto the model that is returned.
                    var response = await graphQLClient.SendQueryAsync<ConsumptionEventListResponseModel>(graphQLRequest);

                    if (response.Errors != null)
                    {
                        // Here the field named ErrorResponseModel holds the text of the first
                        // error, not an ErrorResponseModel object.
                        consumptionEventListResponseModel.ErrorResponseModel = response.Errors[0].Message;
                    }
                    else
                    {
                        consumptionEventListResponseModel.ConsumptionEventModels = response.Data.ConsumptionEventModels;

                        // The lookup is synchronous: null when no device has this serial.
                        var dBDeviceModel = App.Database.GetDBDeviceModelBySerialNumber(deviceSerialNumber);
                        if (dBDeviceModel != null)
                        {
                            // Written only after a response without errors, as Unix seconds in a
                            // decimal string, so the stored value marks the last successful read
                            // for this device.
                            dBDeviceModel.LastConsumptionEventsSynced = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                            App.Database.SaveDBDeviceModel(dBDeviceModel);
                        }
                    }

                    return consumptionEventListResponseModel;
                }
                catch (Exception e)
                {
                    // The catch also covers the database update. If saving the device fails, the
                    // returned model carries both the events copied earlier and the error message.
                    UserDialogs.Instance.ErrorToast(AppResources.ConsumptionEventsError, TimeSpan.FromMilliseconds(Constants.durationToast));
                    consumptionEventListResponseModel.ErrorResponseModel = e.Message;
                    return consumptionEventListResponseModel;
                }
            });
        }
    }
}
