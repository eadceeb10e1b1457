// Stand-in for the GraphQL.Client package (GraphQL.Primitives part): the request and response shapes ConsumptionService uses.
namespace GraphQL
{
    /// <summary>
    /// One GraphQL operation: its text, the operation to run and its variables (any object
    /// that serializes to a JSON object).
    /// </summary>
    public class GraphQLRequest
    {
        public string Query { get; set; }
        public string OperationName { get; set; }
        public object Variables { get; set; }
    }

    /// <summary>
    /// The server's answer: <c>data</c> read as <typeparamref name="T"/> and the <c>errors</c> list
    /// (null when the server sent none).
    /// </summary>
    public class GraphQLResponse<T>
    {
        public T Data { get; set; }
        public GraphQLError[] Errors { get; set; }
    }

    public class GraphQLError
    {
        public string Message { get; set; }
    }
}
