// Stand-in for the GraphQL.Client package (HTTP client): POSTs each request as JSON to the endpoint.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GraphQL.Client.Abstractions.Websocket;

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
    }

    /// <summary>
    /// Sends GraphQL requests over HTTP POST with the headers set on <see cref="HttpClient"/>.
    /// A status other than 2xx throws <see cref="HttpRequestException"/>; GraphQL errors come back
    /// in the response.
    /// </summary>
    public class GraphQLHttpClient
    {
        private readonly GraphQLHttpClientOptions _options;
        private readonly IGraphQLWebsocketJsonSerializer _serializer;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, IGraphQLWebsocketJsonSerializer serializer, HttpClient httpClient)
        {
            _options = options;
            _serializer = serializer;
            HttpClient = httpClient;
        }

        public HttpClient HttpClient { get; }

        public async Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            var content = new StringContent(_serializer.SerializeToString(request), Encoding.UTF8, "application/json");
            using (var response = await HttpClient.PostAsync(_options.EndPoint, content, cancellationToken).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"GraphQL endpoint answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
                }
                return _serializer.DeserializeToResponse<TResponse>(body);
            }
        }
    }
}
