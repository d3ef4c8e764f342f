// Stand-in for the check-up portal: a small HTTP server on a loopback URL that answers the
// PostgREST-style RPC POST /rest/v1/rpc/submit_checkup, for trying and testing the upload where
// the portal can't be had. It is not the portal: it checks the key, the issued codes and their
// expiry, and the body's size and shape, and stores each accepted payload as FOLDER/CODE.json.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs.Portal;

/// <summary>The stand-in's settings: listen URL, key, issued codes with their expiry, folder, body limit.</summary>
internal sealed record PortalSettings(
    string Url, string Key, Dictionary<string, DateTimeOffset> Codes, string Folder, long MaxBodyBytes);

/// <summary>Serves submit_checkup until disposed.</summary>
internal sealed partial class PortalServer(PortalSettings settings) : IDisposable
{
    private readonly HttpListener _listener = new();

    public void Start()
    {
        _listener.Prefixes.Add(settings.Url);
        _listener.Start();
        _ = ServeAsync();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                (int status, string? body) = await AnswerAsync(context.Request);
                context.Response.StatusCode = status;
                if (body is not null)
                {
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                }
                context.Response.Close();
            });
        }
    }

    private async Task<(int Status, string? Body)> AnswerAsync(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url?.AbsolutePath != "/rest/v1/rpc/submit_checkup")
        {
            return Error(404, "PGRST202", "No such function.");
        }
        if (request.Headers["apikey"] != settings.Key || request.Headers["Authorization"] != "Bearer " + settings.Key)
        {
            return Error(401, "PGRST301", "Missing or wrong API key.");
        }

        var body = new MemoryStream();
        await request.InputStream.CopyToAsync(body);
        if (body.Length > settings.MaxBodyBytes)
        {
            return Error(413, "54000", "The request body is over the size limit.");
        }

        JsonObject? call;
        try
        {
            call = JsonNode.Parse(body.ToArray()) as JsonObject;
        }
        catch (JsonException)
        {
            call = null;
        }
        string? code = call?["p_code"] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        if (code is null || !CodeFormat().IsMatch(code))
        {
            return Error(400, "22023", "p_code is not a well-formed check-up code.");
        }
        if (call!["p_payload"] is not JsonObject payload)
        {
            return Error(400, "22023", "p_payload is not a JSON object.");
        }
        if (!settings.Codes.TryGetValue(code, out DateTimeOffset expires) || expires <= DateTimeOffset.UtcNow)
        {
            return Error(400, "P0002", "The check-up code was not issued or has expired.");
        }

        Directory.CreateDirectory(settings.Folder);
        await File.WriteAllTextAsync(Path.Combine(settings.Folder, code + ".json"), payload.ToJsonString());
        Console.WriteLine($"stored the payload of {code}");
        return (204, null);
    }

    /// <summary>An error in PostgREST's shape: code, message, details and hint.</summary>
    private static (int, string) Error(int status, string code, string message) =>
        (status, new JsonObject { ["code"] = code, ["message"] = message, ["details"] = null, ["hint"] = null }.ToJsonString());

    /// <summary>The dashed form of a check-up code, in its alphabet (no 0, 1, I, L or O).</summary>
    [GeneratedRegex("^[A-HJKMNP-Z2-9]{4}-[A-HJKMNP-Z2-9]{4}$")]
    private static partial Regex CodeFormat();
}
