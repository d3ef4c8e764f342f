using System.Globalization;
using System.Text;
using Microsoft.Data.SqlClient;

namespace VelleTor.Checkup;

/// <summary>Entry point: parse options, run the checkup, write the payload file.</summary>
internal static class Program
{
    /// <summary>Environment variable carrying the SQL password.</summary>
    public const string PasswordVariable = "VELLETOR_CHECKUP_PASSWORD";

    public static async Task<int> Main(string[] args)
    {
        // UTF-8 without a BOM keeps localized text readable and adds no byte-order mark to
        // redirected output.
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);

        Options options;
        try
        {
            options = Options.Parse(args);
        }
        catch (CheckupException error)
        {
            // The default language, so the user still reads it.
            SelectLanguage(null);
            Console.Error.WriteLine(error.LocalizedMessage);
            return error.ExitCode;
        }

        SelectLanguage(options.Lang);
        Log.Enabled = options.Verbose;

        if (options.Help)
        {
            Console.WriteLine(Strings.Get(Msg.Help));
            return ExitCodes.Ok;
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Without this the process would end at once, skipping cleanup and the cancelled
            // message.
            e.Cancel = true; // ask for a clean abort instead of a process kill
            cts.Cancel();
        };

        var exit = ExitCodes.Ok;
        try
        {
            await new CheckupApp(options).RunAsync(cts.Token).ConfigureAwait(false);
        }
        catch (CheckupException error)
        {
            // A connection- or collection error's own text may carry user secrets.
            Console.Error.WriteLine(Redactor.Scrub(error.LocalizedMessage));
            exit = error.ExitCode;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine(Strings.Get(Msg.Cancelled));
            exit = 1;
        }
        catch (Exception error)
        {
            // Full detail under --verbose only; the default message names just the type.
            Log.Verbose(Redactor.Scrub(error.ToString()));
            Console.Error.WriteLine(Strings.Get(Msg.ErrUnexpected, error.GetType().Name));
            exit = 1;
        }

        // Keep the window open unless -y was given or input is redirected.
        if (!options.Yes && !Console.IsInputRedirected)
        {
            Console.WriteLine();
            Console.Write(Strings.Get(Msg.PressEnter));
            Console.ReadLine();
        }

        return exit;
    }

    /// <summary>
    /// --lang wins, then the machine culture, then English.
    /// </summary>
    private static void SelectLanguage(string? lang)
    {
        // An unrecognized --lang value falls through to the machine culture instead of failing.
        Strings.Culture =
            Strings.ParseLanguage(lang) ??
            Strings.ParseLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ??
            CultureInfo.GetCultureInfo("en");
    }
}
