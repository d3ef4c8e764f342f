/*
 * Checks how PayloadBuilder summarizes and serializes check-up data. Data builds CheckupData from
 * six result sets: a server row, the findings as Oncelik and Kod rows, and four empty sets.
 * Summarize reads the first two sets, Build rejects data with fewer sets, and ToJson turns single
 * cell values into JSON nodes.
 */
using Xunit;

namespace VelleTor.Checkup.Tests;

/// <summary>The rules the payload and the summary rest on.</summary>
public class PayloadTests
{
    /// <summary>
    /// The order of the sets matters: the first gives the server name and version, and the second
    /// holds the findings passed in.
    /// </summary>
    private static CheckupData Data(params object?[][] findings)
    {
        var server = new ResultSet(new[] { "SunucuAdi", "SurumAdi" }, new[] { new object?[] { "S1", "SQL Server 2022" } });
        var found = new ResultSet(new[] { "Oncelik", "Kod" }, findings);
        var empty = new ResultSet(new[] { "A" }, Array.Empty<object?[]>());
        return new CheckupData(new[] { server, found, empty, empty, empty, empty }, 0, "1.0");
    }

    [Fact]
    public void SummarizeCountsEachCodeOnceAtItsHighestPriority()
    {
        // The X1 rows at priorities 2 and 1 merge despite the trailing space and count once as
        // red; with R2 that gives Red 2. The two NOT_RUN rows give NotRun 1, and the three
        // remaining rows yield Yellow 2.
        CheckupSummary summary = PayloadBuilder.Summarize(Data(
            new object?[] { 2, "X1" }, new object?[] { 1, "X1 " }, new object?[] { 1, "R2" },
            new object?[] { 9, "NOT_RUN" }, new object?[] { 9, "NOT_RUN" },
            new object?[] { 2, null }, new object?[] { 2, "" }, new object?[] { null, "X9" }));

        Assert.Equal(("S1", "SQL Server 2022"), (summary.ServerName, summary.Version));
        Assert.Equal((2, 2, 1), (summary.Red, summary.Yellow, summary.NotRun));
        // Priority 9 does not lower the score: 100 - 2 * 15 - 2 * 4.
        Assert.Equal(62, summary.Score);
    }

    [Fact]
    public void SummarizeClampsTheScoreAtZero()
    {
        // Seven reds give 100 - 7 * 15 = -5, which is clamped to 0; six reds would still give 10.
        var reds = Enumerable.Range(0, 7).Select(i => new object?[] { 1, "R" + i }).ToArray();
        Assert.Equal(0, PayloadBuilder.Summarize(Data(reds)).Score);
    }

    [Fact]
    public void BuildNeedsAllSixSets()
    {
        CheckupData data = Data();
        var ex = Assert.Throws<CheckupException>(() =>
            PayloadBuilder.Build(data with { Sets = data.Sets.Take(5).ToList() }, DateTime.UtcNow));
        Assert.Equal((2, "ErrUnexpectedResult"), (ex.ExitCode, ex.MessageKey));
    }

    [Fact]
    public void ToJsonWritesCellsAsPlainValues()
    {
        // A local DateTime is written without a zone offset, a decimal keeps its scale as "12.50",
        // NaN and infinity become null because JSON has no value for them, and bytes are written
        // as upper-case hex.
        Assert.Equal("\"2026-01-02T03:04:05\"", PayloadBuilder.ToJson(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local))!.ToJsonString());
        Assert.Equal("12.50", PayloadBuilder.ToJson(12.50m)!.ToJsonString());
        Assert.Null(PayloadBuilder.ToJson(double.NaN));
        Assert.Null(PayloadBuilder.ToJson(double.PositiveInfinity));
        Assert.Equal("\"AB01\"", PayloadBuilder.ToJson(new byte[] { 0xAB, 0x01 })!.ToJsonString());
    }
}
