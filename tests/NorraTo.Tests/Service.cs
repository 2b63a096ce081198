using System.Diagnostics;
using System.Text.Json;

namespace Dorroza.NorraTo.Tests;

/// <summary>
/// The built service in its own process, fed request lines as a client feeds it.
/// </summary>
public sealed class Service : IDisposable
{
    private readonly Process _process;
    private int _nextId;

    /// <param name="lang">LANG for the service, e.g. "de_DE.UTF-8" to run it in a comma-decimal culture.</param>
    public Service(string? lang = null)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "NorraTo.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        if (lang != null) { start.Environment["LANG"] = lang; start.Environment.Remove("LC_ALL"); }
        _process = Process.Start(start)!;
    }

    /// <summary>Sends one raw line and returns the answer line, parsed.</summary>
    public JsonElement Send(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
        string answer = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("service closed");
        return JsonDocument.Parse(answer).RootElement;
    }

    /// <summary>Calls a method and returns its whole answer (result or error).</summary>
    public JsonElement Call(string method, object @params) =>
        Send(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = ++_nextId, method, @params }));

    /// <summary>Calls a method and returns its result, failing on an error answer.</summary>
    public JsonElement Result(string method, object @params)
    {
        JsonElement answer = Call(method, @params);
        Assert.False(answer.TryGetProperty("error", out var error), error.ToString());
        return answer.GetProperty("result");
    }

    /// <summary>Calls a method that must fail and returns its error code.</summary>
    public int ErrorCode(string method, object @params) =>
        Call(method, @params).GetProperty("error").GetProperty("code").GetInt32();

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "norrato-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public void Dispose()
    {
        _process.StandardInput.Close();
        _process.WaitForExit(10000);
        _process.Dispose();
    }
}
