using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace VelleTor.Checkup;

/// <summary>
/// POSTs the scored payload and short code to the portal's <c>submit_checkup</c> RPC, sending the
/// anon key in both the apikey and Authorization headers.
/// </summary>
internal sealed class Uploader
{
    private readonly string _baseUrl;
    private readonly string _anonKey;
    private readonly HttpMessageHandler? _handler;

    public Uploader(string baseUrl, string anonKey, HttpMessageHandler? handler = null)
    {
        _baseUrl = baseUrl;
        _anonKey = anonKey;
        _handler = handler;
    }

    /// <summary>
    /// Default message handler: proxy-aware, using the default credentials for the proxy.
    /// </summary>
    public static HttpMessageHandler CreateDefaultHandler() => new HttpClientHandler
    {
        UseProxy = true,
        DefaultProxyCredentials = CredentialCache.DefaultCredentials,
    };

    /// <summary>
    /// Wire body for the submit_checkup RPC: the code, the payload and the runner version as
    /// <c>p_</c>-prefixed arguments.
    /// </summary>
    public static JsonObject BuildRequestBody(string code, JsonNode payload) => new JsonObject
    {
        ["p_code"] = code,
        ["p_payload"] = payload.DeepClone(),
        ["p_runner_version"] = PayloadBuilder.RunnerVersion,
    };

    /// <summary>POSTs one upload. Throws <see cref="CheckupException"/> carrying the matching message key.</summary>
    public async Task SubmitAsync(string code, JsonNode payload, CancellationToken ct)
    {
        // A caller-supplied handler is left undisposed so it can be reused; only the default
        // handler is disposed with the client.
        using var client = new HttpClient(_handler ?? CreateDefaultHandler(), disposeHandler: _handler is null)
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl.TrimEnd('/') + "/rest/v1/rpc/submit_checkup")
        {
            Content = new StringContent(
                PayloadBuilder.Serialize(BuildRequestBody(code, payload), indented: false),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                "application/json"),
        };
        // TryAddWithoutValidation skips header format checks, so the raw key is sent unchanged.
        request.Headers.TryAddWithoutValidation("apikey", _anonKey);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _anonKey);
        // Only the scheme, host and path are logged; any query string is dropped.
        Log.Verbose("POST " + request.RequestUri!.GetLeftPart(UriPartial.Path));
        try
        {
            using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Log.Verbose("HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (!response.IsSuccessStatusCode)
            {
                // This CheckupException is not an HttpRequestException, so it passes through the
                // catch blocks below unchanged.
                throw PostgrestErrors.Map((int)response.StatusCode, body);
            }
        }
        catch (HttpRequestException ex)
        {
            Log.Verbose("Network error: " + ex.GetType().Name + " " + ex.Message);
            throw new CheckupException(ExitCodes.NetworkError, Msg.ErrNetwork);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient.Timeout (60s), not a user cancel.
            Log.Verbose("HTTP timeout");
            throw new CheckupException(ExitCodes.NetworkError, Msg.ErrNetwork);
        }
    }
}
