using System.Text.Json;

namespace Dorroza.NorraTo.Rpc;

/// <summary>
/// Handler for a single JSON-RPC method.
/// Params is null when the method takes no params.
/// </summary>
public delegate Task<object> RpcMethodHandler(
    JsonElement? @params,
    CancellationToken ct);
