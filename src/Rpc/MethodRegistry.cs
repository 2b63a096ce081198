namespace Dorroza.NorraTo.Rpc;

/// <summary>
/// Method name → handler. Names are matched exactly.
/// </summary>
public class MethodRegistry
{
    private readonly Dictionary<string, RpcMethodHandler> _handlers = new(StringComparer.Ordinal);

    public void Register(string method, RpcMethodHandler handler) => _handlers[method] = handler;

    public bool TryGet(string method, out RpcMethodHandler handler) => _handlers.TryGetValue(method, out handler!);
}
