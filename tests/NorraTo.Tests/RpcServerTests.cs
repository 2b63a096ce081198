/*
 * Drives one Service process through a successful call, a malformed line and an unknown method,
 * checking the JSON-RPC error codes and the echoed id.
 */
namespace Dorroza.NorraTo.Tests;

public class RpcServerTests
{
    [Fact]
    public void AnswersKnownMethodAndErrorsInOrder()
    {
        using var service = new Service();
        string dir = Service.TempDir();
        var created = service.Result("xlsx.create", new { @out = Path.Combine(dir, "a.xlsx"), sheets = new[] { new { name = "S", rows = new[] { new[] { "a" } } } } });
        Assert.True(created.GetProperty("ok").GetBoolean());

        Assert.Equal(-32700, service.Send("{not json").GetProperty("error").GetProperty("code").GetInt32());
        var unknown = service.Call("no.such", new { });
        Assert.Equal(-32601, unknown.GetProperty("error").GetProperty("code").GetInt32());
        // The raw line used no id from Call's counter, so this is the second numbered request,
        // after xlsx.create's id 1.
        Assert.Equal(2, unknown.GetProperty("id").GetInt32());
        // A handler's RpcException keeps its own code, and the service goes on serving.
        Assert.Equal(-32602, service.ErrorCode("docx.locate", new { }));
    }
}
