/*
 * Runs full uploads against a PortalServer on loopback. That server holds one code that expires in
 * an hour, one that has already expired, and a temporary folder for the payloads it stores.
 * UploadTests receives this portal and SqlServerStandIn as class fixtures. Before each run it sets
 * the password, portal URL and key as environment variables, then runs Program.Main with --out so
 * the written file can be compared with what the portal stored. PostgrestErrors.Map is tested on
 * its own with status and body pairs.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Stubs.Portal;
using Xunit;

namespace VelleTor.Checkup.Tests;

/// <summary>The portal stand-in on a free loopback port, with one fresh and one expired code.</summary>
public sealed class PortalStandIn : IDisposable
{
    public const string Key = "test-key";
    public const string FreshCode = "DV9U-93FA";
    public const string ExpiredCode = "EXP2-RD22";

    private readonly PortalServer _server;

    public PortalStandIn()
    {
        // Binding to port 0 lets the system pick a free port; the listener is stopped once the
        // port is read so PortalServer can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // Expiry times are relative to now, so the fresh code stays valid for an hour and the
        // expired code is one minute past.
        var codes = new Dictionary<string, DateTimeOffset>
        {
            [FreshCode] = DateTimeOffset.UtcNow.AddHours(1),
            [ExpiredCode] = DateTimeOffset.UtcNow.AddMinutes(-1),
        };
        _server = new PortalServer(new PortalSettings(Url, Key, codes, Folder, 1 << 20));
        _server.Start();
    }

    public string Url { get; }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose()
    {
        _server.Dispose();
        // Directory.Delete throws on a missing directory, so the folder is deleted only if it
        // exists.
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, recursive: true);
        }
    }
}

/// <summary>The upload to submit_checkup, and how the portal's errors reach the user.</summary>
public class UploadTests : IClassFixture<SqlServerStandIn>, IClassFixture<PortalStandIn>
{
    private readonly SqlServerStandIn _sql;
    private readonly PortalStandIn _portal;

    public UploadTests(SqlServerStandIn sql, PortalStandIn portal)
    {
        _sql = sql;
        _portal = portal;
    }

    private (int Exit, string Out, string Error) Run(string code, string outFile)
    {
        // Environment variables are process-wide, so each run sets them again. The "--yes" flag
        // and the empty console input mean the run never waits for an answer.
        Environment.SetEnvironmentVariable(Program.PasswordVariable, SqlServerStandIn.Password);
        Environment.SetEnvironmentVariable(Endpoint.UrlVariable, _portal.Url);
        Environment.SetEnvironmentVariable(Endpoint.KeyVariable, PortalStandIn.Key);
        return ProgramRun.Run("--code", code, "--server", _sql.Server, "--user", SqlServerStandIn.User,
            "--trust-server-certificate", "--yes", "--lang", "en", "--out", outFile);
    }

    [Fact]
    public void AFreshCodeUploadsThePayloadThatOutWrote()
    {
        string outFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The code is passed in lower case, but the stored file is named with the upper-case code,
        // so the upload must match codes regardless of case.
        var (exit, output, error) = Run(PortalStandIn.FreshCode.ToLowerInvariant(), outFile);

        Assert.True(exit == 0, error);
        Assert.Contains(Strings.Get("Done"), output);
        var stored = JsonNode.Parse(File.ReadAllText(Path.Combine(_portal.Folder, PortalStandIn.FreshCode + ".json")));
        // DeepEquals compares the JSON structure, so formatting differences are ignored, but the
        // uploaded payload must equal the --out file value for value.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(File.ReadAllText(outFile)), stored));
        File.Delete(outFile);
    }

    [Fact]
    public void AnExpiredCodeEndsWithErrExpired()
    {
        string outFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var (exit, _, error) = Run(PortalStandIn.ExpiredCode, outFile);
        File.Delete(outFile);

        // An expired code ends with exit code 3 and the ErrExpired text, and the portal stores no
        // file for it.
        Assert.Equal(3, exit);
        Assert.Contains(Strings.Get("ErrExpired"), error);
        Assert.False(File.Exists(Path.Combine(_portal.Folder, PortalStandIn.ExpiredCode + ".json")));
    }

    [Theory]
    [InlineData(500, "{\"code\":\"P0002\",\"message\":\"expired\"}", "ErrExpired")]
    [InlineData(413, "{\"code\":\"22023\"}", "ErrInvalid")]
    [InlineData(400, "{\"code\":\"54000\"}", "ErrTooLarge")]
    [InlineData(413, "<html>Too large</html>", "ErrTooLarge")]
    [InlineData(429, "{\"message\":\"slow down\"}", "ErrServer")]
    [InlineData(502, "", "ErrServer")]
    public void MapPrefersTheBodysCodeOverTheStatus(int status, string body, string key)
    {
        // A recognized code in the body wins over the status: 413 with 22023 gives ErrInvalid. A
        // non-JSON 413 body falls back to the status and gives ErrTooLarge, while 429 and 502 give
        // ErrServer with the status as the only argument.
        CheckupException ex = PostgrestErrors.Map(status, body);
        Assert.Equal((3, key), (ex.ExitCode, ex.MessageKey));
        Assert.Equal(key == "ErrServer" ? new object[] { status } : Array.Empty<object>(), ex.Args);
    }
}
