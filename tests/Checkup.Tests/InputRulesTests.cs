/*
 * Checks the input rules on literal inputs and expected results: argument parsing, check-up code
 * normalization, taking a code from a file name, and yes/no answers.
 */
using Xunit;

namespace VelleTor.Checkup.Tests;

/// <summary>The rules that turn command-line and typed input into options, codes and answers.</summary>
public class InputRulesTests
{
    [Fact]
    public void ParseReadsBothValueFormsAnyCaseAndShortYes()
    {
        // Option names match in any case, and a value can follow as the next argument or after
        // '='. "--out=" gives an empty string, not null, and an option that is not given stays
        // false.
        var o = Options.Parse(new[] { "--CODE", "dv9u-93fa", "--server=db1,1433", "-y", "--No-Send", "--out=" });
        Assert.Equal("dv9u-93fa", o.Code);
        Assert.Equal("db1,1433", o.Server);
        Assert.True(o.Yes);
        Assert.True(o.NoSend);
        Assert.Equal(string.Empty, o.OutFile);
        Assert.False(o.TrustServerCertificate);
    }

    /// <summary>
    /// Each bad argument comes after a valid --yes. "--server" is last, so it has no value, and
    /// flags such as -y and --yes take no "=value". Each case must fail with exit code 1 and name
    /// only that argument.
    /// </summary>
    [Theory]
    [InlineData("--server")]
    [InlineData("stray")]
    [InlineData("-y=1")]
    [InlineData("--yes=false")]
    public void ParseRejectsAMissingValueAndUnknownArguments(string last)
    {
        var ex = Assert.Throws<CheckupException>(() => Options.Parse(new[] { "--yes", last }));
        Assert.Equal(1, ex.ExitCode);
        Assert.Equal("ErrBadArgument", ex.MessageKey);
        Assert.Equal(new object[] { last }, ex.Args);
    }

    /// <summary>
    /// Normalize trims, drops spaces and the dash, upper-cases the rest and puts the dash back
    /// after four characters, so "dv9u93fa" becomes "DV9U-93FA". Seven or nine characters, or one
    /// outside the alphabet, give null.
    /// </summary>
    [Theory]
    [InlineData("DV9U-93FA", "DV9U-93FA")]
    [InlineData("dv9u93fa", "DV9U-93FA")]
    [InlineData(" dv9u 93fa ", "DV9U-93FA")]
    [InlineData("DV9U-93F0", null)] // 0 is not in the alphabet
    [InlineData("DV9U-93FA1", null)]
    [InlineData("DV9U-93F", null)]
    [InlineData("   ", null)]
    public void NormalizeKeepsOnlyEightAlphabetCharacters(string input, string? expected)
    {
        Assert.Equal(expected, CheckupCode.Normalize(input));
    }

    /// <summary>
    /// A directory and a " (7)" copy suffix are allowed around the code. With "_copy" after the
    /// code, the text after the last underscore is no longer a code, so the result is null.
    /// </summary>
    [Theory]
    [InlineData("/tmp/Check-Up_DV9U-93FA (7).exe", "DV9U-93FA")]
    [InlineData("Check-Up_dv9u93fa.exe", "DV9U-93FA")]
    [InlineData("checkup.exe", null)]
    [InlineData("Check-Up_DV9U-93FA_copy.exe", null)]
    public void FromFileNameTakesTheCodeAfterTheLastUnderscore(string name, string? expected)
    {
        Assert.Equal(expected, CheckupCode.FromFileName(name));
    }

    /// <summary>
    /// Both English and Turkish words are accepted. An empty answer or an answer that is not
    /// understood gives the default, while null with a default of no gives false.
    /// </summary>
    [Theory]
    [InlineData("y", false, true)]
    [InlineData("Evet", false, true)]
    [InlineData("no", true, false)]
    [InlineData("H", true, false)]
    [InlineData("", true, true)]
    [InlineData(null, false, false)]
    [InlineData("maybe", true, true)]
    [InlineData("maybe", false, false)]
    public void ParseYesNoFallsBackToTheDefault(string? answer, bool defaultYes, bool expected)
    {
        Assert.Equal(expected, CheckupApp.ParseYesNo(answer, defaultYes));
    }
}
