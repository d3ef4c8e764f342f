using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleTor.Checkup;

/// <summary>
/// Maps the submit_checkup RPC's structured PostgREST errors (the <c>code</c> field of the error body)
/// back to the user-facing messages in Messages.resx.
/// </summary>
internal static class PostgrestErrors
{
    /// <summary>
    /// Maps a non-success portal response to a <see cref="CheckupException"/> carrying the right
    /// resource key and tail args; falls back to a generic server error for anything not recognized.
    /// </summary>
    public static CheckupException Map(int httpStatus, string body)
    {
        // Code stays null on an empty, non-JSON or code-less body, and the switch then falls back
        // to the HTTP status.
        string? code = null;
        if (!string.IsNullOrWhiteSpace(body))
        {
            try
            {
                if (JsonNode.Parse(body) is JsonObject root &&
                    root["code"] is JsonValue value &&
                    value.TryGetValue<string>(out var parsed))
                {
                    code = parsed;
                }
            }
            catch (JsonException)
            {
                // not JSON: fall through to the generic message below
            }
        }

        // The portal's error code takes precedence over the HTTP status. Every branch exits with
        // NetworkError, so scripts cannot tell these cases apart by exit code.
        return code switch
        {
            "P0002" => new CheckupException(ExitCodes.NetworkError, Msg.ErrExpired),
            "22023" => new CheckupException(ExitCodes.NetworkError, Msg.ErrInvalid),
            "54000" => new CheckupException(ExitCodes.NetworkError, Msg.ErrTooLarge),
            _ when httpStatus == 413 => new CheckupException(ExitCodes.NetworkError, Msg.ErrTooLarge),
            _ => new CheckupException(ExitCodes.NetworkError, Msg.ErrServer, httpStatus),
        };
    }
}
