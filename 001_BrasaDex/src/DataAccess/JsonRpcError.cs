namespace BrasaDex.DataAccess
{
    /// <summary>
    /// Error codes of a JSON-RPC error object; they are written into the JSON as numbers, the
    /// codes JSON-RPC 2.0 reserves for these errors.
    /// </summary>
    public enum JsonRpcError
    {
        InvalidRequest = -32600,
        MethodNotFound = -32601,
        InternalError = -32603
    }
}
