/*
 * Checks the English and Turkish message resources and the language choice. One theory reads every
 * key from Msg's public static fields by reflection, formats each key with numbered marker
 * arguments sized by ArgumentCounts, and checks the result. The facts run Program.Main through
 * ProgramRun, which captures the console, to check the help text and the bad-argument error. The
 * last theory feeds raw values to Strings.ParseLanguage.
 */
using System.Globalization;
using System.Reflection;
using Xunit;

namespace VelleTor.Checkup.Tests;

/// <summary>The English and Turkish messages resources and the language choice.</summary>
public class MessagesTests
{
    /// <summary>How many values the callers pass to each key; every other key takes none.</summary>
    private static readonly Dictionary<string, int> ArgumentCounts = new()
    {
        ["Banner"] = 1, ["CodeUsing"] = 1, ["Connecting"] = 1, ["OutWritten"] = 1,
        ["SummaryServer"] = 2, ["SummaryDatabases"] = 1, ["SummaryScore"] = 1, ["SummaryCounts"] = 3,
        ["ErrBadArgument"] = 1, ["ErrConnect"] = 2, ["ErrSql"] = 1, ["ErrServer"] = 1, ["ErrUnexpected"] = 1,
    };

    [Theory]
    [InlineData("en")]
    [InlineData("tr")]
    public void EveryKeyResolvesAndFormatsWithItsCallersArguments(string language)
    {
        var culture = CultureInfo.GetCultureInfo(language);
        var english = CultureInfo.GetCultureInfo("en");
        // The keys are the values of Msg's public static fields, so a new field is tested without
        // editing this class; the cast expects each such field to hold a string.
        var keys = typeof(Msg).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (string)f.GetValue(null)!);
        foreach (string key in keys)
        {
            // A key missing from ArgumentCounts gets 0, so it is formatted with an empty argument
            // array.
            int count = ArgumentCounts.GetValueOrDefault(key);
            // For a count of 2 this builds "<0>" and "<1>", so the loop below can find each
            // argument in the formatted text.
            object[] args = Enumerable.Range(0, count).Select(i => (object)("<" + i + ">")).ToArray();
            // A placeholder past the passed arguments throws a FormatException here.
            string text = Strings.Format(key, culture, args);
            Assert.NotEqual(key, text);
            for (int i = 0; i < count; i++)
            {
                Assert.Contains("<" + i + ">", text);
            }
            // Every Turkish text except CodePrompt must differ from its English text, so a Turkish
            // entry that matches the English one fails here.
            if (language == "tr" && key != "CodePrompt")
            {
                Assert.NotEqual(Strings.Format(key, english, args), text);
            }
        }
    }

    [Fact]
    public void HelpPrintsTheOptionsInTheChosenLanguage()
    {
        var (exit, output, _) = ProgramRun.Run("--help");
        Assert.Equal(0, exit);
        Assert.Contains("--trust-server-certificate", output);
        Assert.Contains("Usage", output);

        (exit, output, _) = ProgramRun.Run("--lang", "tr", "-h");
        Assert.Equal(0, exit);
        Assert.Contains("Kullanım", output);
    }

    [Fact]
    public void UnknownArgumentEndsWithTheBadArgumentMessage()
    {
        // An unknown option ends with exit code 1, nothing on standard output, and only the
        // formatted ErrBadArgument text on standard error.
        var (exit, output, error) = ProgramRun.Run("--yes", "--bogus");
        Assert.Equal(1, exit);
        Assert.Equal(string.Empty, output);
        Assert.Equal(Strings.Get("ErrBadArgument", "--bogus"), error.Trim());
    }

    /// <summary>
    /// Case, an underscore separator and surrounding spaces are all accepted: "tr-TR" and "TR_tr"
    /// both give "tr". An unsupported "de" and an empty value give null.
    /// </summary>
    [Theory]
    [InlineData("tr-TR", "tr")]
    [InlineData("TR_tr", "tr")]
    [InlineData(" en ", "en")]
    [InlineData("de", null)]
    [InlineData("", null)]
    public void ParseLanguageMapsToTheNeutralCulture(string value, string? expected)
    {
        Assert.Equal(expected, Strings.ParseLanguage(value)?.Name);
    }
}
