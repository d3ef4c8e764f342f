using System.Text.Json.Nodes;
using Stubs.SqlServer;
using Xunit;

namespace VelleTor.Checkup.Tests;

/// <summary>The SQL Server stand-in on a free loopback port, with its sample instance.</summary>
public sealed class SqlServerStandIn : IDisposable
{
    public const string User = "checkup";
    public const string Password = "Pw-7f3k!q";

    private readonly TdsServer _server =
        new(0, User, Password, ResultSetFile.Load(Path.Combine(AppContext.BaseDirectory, "sample.json")), _ => { });

    public SqlServerStandIn()
    {
        _server.Start();
    }

    /// <summary>
    /// Gives the address as "host,port", with a comma, which is how SQL Server addresses are
    /// written.
    /// </summary>
    public string Server => "127.0.0.1," + _server.Port;

    public void Dispose() => _server.Dispose();
}

/// <summary>The check-up's main job: connect, run the script, summarize, write the payload.</summary>
public class CheckupRunTests : IClassFixture<SqlServerStandIn>
{
    private readonly SqlServerStandIn _sql;

    public CheckupRunTests(SqlServerStandIn sql)
    {
        _sql = sql;
    }

    private (int Exit, string Out, string Error) Run(string password, params string[] extra)
    {
        // The password reaches the program through this environment variable, not through the
        // arguments. The variable belongs to the whole process, so it is set again before each
        // run.
        Environment.SetEnvironmentVariable(Program.PasswordVariable, password);
        return ProgramRun.Run(new[] { "--code", "DV9U-93FA", "--server", _sql.Server, "--user", SqlServerStandIn.User, "--yes", "--no-send", "--lang", "en" }
            .Concat(extra).ToArray());
    }

    [Fact]
    public void TheCheckupRunsAndWritesThePayload()
    {
        string outFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var (exit, output, error) = Run(SqlServerStandIn.Password, "--trust-server-certificate", "--out", outFile);

        Assert.True(exit == 0, error);
        // The sample has two reds and three yellows, and one check not run.
        Assert.Contains(Strings.Get("SummaryScore", 58), output);
        Assert.Contains(Strings.Get("SummaryCounts", 2, 3, 1), output);
        Assert.Contains(Strings.Get("SummaryDatabases", 4), output);

        JsonObject payload = JsonNode.Parse(File.ReadAllText(outFile))!.AsObject();
        File.Delete(outFile);
        JsonObject sets = payload["sets"]!.AsObject();
        // Assert.Equal on two sequences also compares their order, so the sets must come in the
        // same order as PayloadBuilder.SetNames.
        Assert.Equal(PayloadBuilder.SetNames, sets.Select(s => s.Key));
        Assert.Equal("SQLPROD01", (string?)sets["server"]!["SunucuAdi"]);
        JsonObject finding = sets["findings"]![0]!.AsObject();
        Assert.Equal("BACKUP_FULL_OLD", (string?)finding["code"]);
        Assert.Equal(12, (int?)finding["params"]!["days"]);
        Assert.False(finding.ContainsKey("Kod") || finding.ContainsKey("Param"));
        JsonObject slow = sets["slowQueries"]![0]!.AsObject();
        // The Sorgu column has to be left out of the slow query rows, while other columns such as
        // CalismaSayisi are kept.
        Assert.False(slow.ContainsKey("Sorgu"));
        Assert.Equal(1840, (int?)slow["CalismaSayisi"]);
        Assert.Equal((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes, (int?)payload["serverUtcOffsetMinutes"]);
    }

    [Fact]
    public void AWrongPasswordFailsTheLoginWithoutShowingThePassword()
    {
        const string wrong = "Wrong-pw-91x";
        // With --verbose, the most detailed output is also checked for the password.
        var (exit, output, error) = Run(wrong, "--trust-server-certificate", "--verbose");

        Assert.Equal(2, exit);
        Assert.Contains(Strings.Get("ErrLogin"), error);
        Assert.DoesNotContain(wrong, output + error);
    }

    [Fact]
    public void AnUntrustedCertificateWithNoConsoleEndsWithErrConnect()
    {
        // No --trust-server-certificate is passed here, so the self-signed certificate is not
        // accepted.
        var (exit, output, error) = Run(SqlServerStandIn.Password);

        Assert.Equal(2, exit);
        Assert.Contains(Strings.Get("CertTrustHint"), output);
        // The hex literal is above int.MaxValue, so it is a uint, and unchecked lets it be cast to
        // the negative int that the message formats.
        Assert.Contains(Strings.Get("ErrConnect", _sql.Server, unchecked((int)0x80090325)), error);
    }
}
