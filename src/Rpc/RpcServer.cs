/*
 * Runs JSON-RPC 2.0 over the process's standard streams. RunAsync reads one line at a time and
 * passes it to HandleLineAsync, which parses it, looks the method up in the MethodRegistry and
 * awaits its handler. Respond then turns either the result or an error into a single JSON line.
 * Lines are handled strictly one after another, so a slow handler holds up every later line. An
 * RpcException supplies its own code and data, and any other exception becomes -32603.
 */
using System.Text;
using System.Text.Json;

namespace Dorroza.NorraTo.Rpc;

/// <summary>
/// JSON-RPC 2.0 over standard input and output: one message a line, handled one at a time,
/// in order. A message without an id gets no answer. Returns when the input ends.
/// </summary>
public static class RpcServer
{
    /// <summary>
    /// camelCase applies only to results and error data serialized from objects; the envelope names
    /// are written by hand in Respond.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static async Task RunAsync(MethodRegistry registry)
    {
        var encoding = new UTF8Encoding(false);
        using var input = new StreamReader(Console.OpenStandardInput(), encoding);
        // AutoFlush sends each reply out as soon as it is written rather than when the buffer
        // fills.
        using var output = new StreamWriter(Console.OpenStandardOutput(), encoding) { AutoFlush = true };
        string? line;
        while ((line = await input.ReadLineAsync()) != null)
        {
            // Blank or whitespace-only lines get no reply at all, not even a parse error.
            if (line.Trim().Length == 0) continue;
            string? response = await HandleLineAsync(registry, line);
            if (response != null) await output.WriteLineAsync(response);
        }
    }

    private static async Task<string?> HandleLineAsync(MethodRegistry registry, string line)
    {
        JsonDocument request;
        try
        {
            request = JsonDocument.Parse(line);
        }
        catch (JsonException ex)
        {
            // The id cannot be read from unparsable input, so the parse error goes out with a null
            // id.
            return Respond(null, null, -32700, "parse error: " + ex.Message, null);
        }
        using (request)
        {
            JsonElement root = request.RootElement;
            // An id that is missing or explicitly null, or a root that is not an object, makes the
            // message a notification: the handler still runs, but nothing is written back.
            JsonElement? id = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("id", out var idEl)
                && idEl.ValueKind != JsonValueKind.Null ? idEl : null;
            string? method = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("method", out var m)
                && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            JsonElement? @params = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("params", out var p)
                && p.ValueKind != JsonValueKind.Null ? p : null;

            object? result;
            try
            {
                // A method that is not a string also lands here, giving "method not found: " with
                // nothing after it.
                if (method == null || !registry.TryGet(method, out var handler))
                    return id == null ? null : Respond(id, null, -32601, "method not found: " + method, null);
                result = await handler(@params, CancellationToken.None);
            }
            catch (RpcException ex)
            {
                return id == null ? null : Respond(id, null, ex.Code, ex.Message, ex.ErrorData);
            }
            catch (Exception ex)
            {
                return id == null ? null : Respond(id, null, -32603, ex.Message, null);
            }
            // Respond must run inside the using block because id is a JsonElement that reads from
            // request, which is disposed on exit.
            return id == null ? null : Respond(id, result, 0, null, null);
        }
    }

    private static string Respond(JsonElement? id, object? result, int code, string? message, object? data)
    {
        using var buffer = new MemoryStream();
        // Relaxed escaping leaves non-ASCII text such as Chinese characters unescaped in the
        // reply.
        using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            w.WriteString("jsonrpc", "2.0");
            w.WritePropertyName("id");
            if (id is { } idValue) idValue.WriteTo(w); else w.WriteNullValue();
            // A null message marks success, so the code argument is ignored for results.
            if (message == null)
            {
                w.WritePropertyName("result");
                JsonSerializer.Serialize(w, result, Json);
            }
            else
            {
                w.WritePropertyName("error");
                w.WriteStartObject();
                w.WriteNumber("code", code);
                w.WriteString("message", message);
                if (data != null)
                {
                    w.WritePropertyName("data");
                    JsonSerializer.Serialize(w, data, Json);
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        // The writer is disposed above so that its buffered bytes reach the stream before they are
        // read back.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }
}
