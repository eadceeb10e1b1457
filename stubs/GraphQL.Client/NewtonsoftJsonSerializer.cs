// Stand-in for the GraphQL.Client.Serializer.Newtonsoft package: writes requests and reads responses with Newtonsoft.Json.
using Newtonsoft.Json.Linq;
using GraphQL.Client.Abstractions.Websocket;

namespace GraphQL.Client.Abstractions.Websocket
{
    /// <summary>
    /// What the client needs from a serializer: a request as JSON text and a response from it.
    /// </summary>
    public interface IGraphQLWebsocketJsonSerializer
    {
        string SerializeToString(GraphQLRequest request);
        GraphQLResponse<T> DeserializeToResponse<T>(string json);
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer : IGraphQLWebsocketJsonSerializer
    {
        /// <summary>
        /// Writes <c>{query, operationName, variables}</c>; variables keep their member names.
        /// </summary>
        public string SerializeToString(GraphQLRequest request)
        {
            var body = new JObject
            {
                ["query"] = request.Query,
                ["operationName"] = request.OperationName,
                ["variables"] = request.Variables == null ? JValue.CreateNull() : JToken.FromObject(request.Variables)
            };
            return body.ToString(global::Newtonsoft.Json.Formatting.None);
        }

        public GraphQLResponse<T> DeserializeToResponse<T>(string json)
        {
            var body = JObject.Parse(json);
            var data = body["data"];
            var errors = body["errors"];
            return new GraphQLResponse<T>
            {
                Data = data == null || data.Type == JTokenType.Null ? default : data.ToObject<T>(),
                Errors = errors == null || errors.Type == JTokenType.Null ? null : errors.ToObject<GraphQLError[]>()
            };
        }
    }
}
