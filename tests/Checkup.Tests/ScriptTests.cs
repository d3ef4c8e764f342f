/*
 * Checks that CheckupRunner.LoadScript returns the embedded script with its version header, and
 * that ParseScriptVersion reads the header.
 */
using Xunit;

namespace VelleTor.Checkup.Tests;

/// <summary>The embedded check-up script and its version header.</summary>
public class ScriptTests
{
    [Fact]
    public void TheEmbeddedScriptLoadsWithItsVersion()
    {
        string script = CheckupRunner.LoadScript();
        Assert.StartsWith("-- check-up v1.0", script);
        Assert.Equal("1.0", CheckupRunner.ParseScriptVersion(script));
    }

    /// <summary>
    /// With no header, or nothing after "v", the result is "unknown". Only the first header counts,
    /// and a three-part version is kept whole.
    /// </summary>
    [Theory]
    [InlineData("SELECT 1;", "unknown")]
    [InlineData("-- check-up v\nSELECT 1;", "unknown")]
    [InlineData("-- check-up v2.10.1\n-- was check-up v1.0", "2.10.1")]
    public void ParseScriptVersionTakesTheFirstHeader(string script, string expected)
    {
        Assert.Equal(expected, CheckupRunner.ParseScriptVersion(script));
    }
}
