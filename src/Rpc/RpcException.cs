namespace Dorroza.NorraTo.Rpc;

/// <summary>
/// An error that goes back to the client as the JSON-RPC error object: code, message, data.
/// </summary>
public class RpcException : Exception
{
    public int Code { get; }
    public object? ErrorData { get; }

    public RpcException(int code, string message, object? data = null) : base(message)
    {
        Code = code;
        ErrorData = data;
    }
}

public static class RpcErrorCodes
{
    public const int InvalidParams = -32602;
}
