/*
 * Drives one checkup run from start to finish: it resolves a checkup code and a target server with
 * an optional SQL login, opens a connection, runs CheckupRunner, prints a summary, then writes
 * and/or uploads the payload built by PayloadBuilder. Each input comes first from the Options
 * flags, then from fallbacks such as the executable's path or registry-discovered instances, and
 * only then from console prompts, which are skipped whenever input is redirected. Failures surface
 * as CheckupException carrying an exit code and message key, and the password is registered with
 * Redactor before connecting so later SQL error text has it masked.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;

namespace VelleTor.Checkup;

/// <summary>
/// Interactive checkup flow: collect the code and server, probe the instance
/// read-only, build and optionally send the payload.
/// </summary>
internal sealed class CheckupApp
{
    /// <summary>
    /// Parsed flags; every resolve step consults these before falling back to discovery or prompts.
    /// </summary>
    private readonly Options _options;

    public CheckupApp(Options options)
    {
        _options = options;
    }

    /// <summary>Whether console input is available; prompts are skipped otherwise.</summary>
    private static bool CanPrompt => !Console.IsInputRedirected;

    public async Task RunAsync(CancellationToken ct)
    {
        Console.WriteLine(Strings.Get(Msg.Banner, PayloadBuilder.RunnerVersion));
        Console.WriteLine(Strings.Get(Msg.ReadOnlyNote));
        Console.WriteLine();

        // The code is resolved before any connection, so a bad code fails the run without
        // contacting the server.
        string code = ResolveCode();
        Console.WriteLine(Strings.Get(Msg.CodeUsing, code));

        (string server, string? user) = ResolveServerAndUser();
        // Stays null for Windows authentication; only a SQL login gets a password, from the
        // environment or a prompt.
        SecureString? password = null;
        if (user is not null)
        {
            password = ReadPassword();
        }

        CheckupData data;
        // The connection is disposed as soon as CheckupRunner returns, before the summary and
        // upload, so no server session is held during the network send.
        using (SqlConnection connection = await ConnectAsync(server, user, password, ct).ConfigureAwait(false))
        {
            Console.WriteLine(Strings.Get(Msg.Running));
            try
            {
                data = await CheckupRunner.RunAsync(connection, ct).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                // The raw text goes only to the verbose log, which scrubs it itself; the
                // user-facing argument is scrubbed here because the exception's args are passed to
                // Strings.Get as they are.
                Log.Verbose($"SQL error {ex.Number}: {ex.Message}");
                throw new CheckupException(ExitCodes.SqlError, Msg.ErrSql, Redactor.Scrub(ex.Message));
            }
        }

        // The password is no longer needed once the checkup has run.
        password?.Dispose();

        var summary = PayloadBuilder.Summarize(data);
        JsonObject payload = PayloadBuilder.Build(data, DateTime.UtcNow);

        Console.WriteLine();
        Console.WriteLine(Strings.Get(Msg.SummaryHeader));
        Console.WriteLine("  " + Strings.Get(Msg.SummaryServer, summary.ServerName, summary.Version));
        Console.WriteLine("  " + Strings.Get(Msg.SummaryDatabases, summary.DatabaseCount));
        Console.WriteLine("  " + Strings.Get(Msg.SummaryScore, summary.Score));
        Console.WriteLine("  " + Strings.Get(Msg.SummaryCounts, summary.Red, summary.Yellow, summary.NotRun));
        Console.WriteLine();
        Console.WriteLine(Strings.Get(Msg.WillSend));

        // The file is written before the send decision, so it is produced even when sending is
        // turned off or declined; UTF8Encoding(false) leaves out a byte order mark.
        if (_options.OutFile is not null)
        {
            string path = Path.GetFullPath(_options.OutFile);
            await File.WriteAllTextAsync(path, PayloadBuilder.Serialize(payload, indented: true), new UTF8Encoding(false), ct).ConfigureAwait(false);
            Console.WriteLine(Strings.Get(Msg.OutWritten, path));
        }

        if (_options.NoSend)
        {
            Console.WriteLine(Strings.Get(Msg.NotSent));
            return;
        }

        // Without console input Confirm returns the default true, so a redirected run sends unless
        // NoSend is set.
        if (!_options.Yes && !Confirm(Msg.SendPrompt, defaultYes: true))
        {
            Console.WriteLine(Strings.Get(Msg.NotSent));
            return;
        }

        Console.WriteLine(Strings.Get(Msg.Sending));
        (string endpointUrl, string apiKey) = Endpoint.Resolve();
        var uploader = new Uploader(endpointUrl, apiKey, null);
        // Success breaks out; only an expired-code error loops, and the filter's attempt < 3
        // allows three fresh codes, after which a fourth expiry propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await uploader.SubmitAsync(code, payload, ct).ConfigureAwait(false);
                break;
            }
            catch (CheckupException ex) when (ex.MessageKey == Msg.ErrExpired && CanPrompt && !_options.Yes && attempt < 3)
            {
                // The code expired while the checkup ran; let the user enter a
                // fresh one and retry the upload with the collected payload.
                Console.WriteLine(Strings.Get(Msg.ErrExpiredRetry));
                // Blank input or three invalid entries give null, and the original expiry
                // exception is rethrown.
                string? fresh = PromptCode();
                if (fresh is null)
                {
                    throw;
                }
                // Only the code changes; the payload collected earlier is resent as is.
                code = fresh;
                Console.WriteLine(Strings.Get(Msg.Sending));
            }
        }

        Console.WriteLine(Strings.Get(Msg.Done));
    }

    /// <summary>Ask for a code; empty input aborts so the caller rethrows.</summary>
    private static string? PromptCode()
    {
        // Unlike ResolveCode, blank input here aborts at once instead of using up an attempt.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Console.Write(Strings.Get(Msg.CodePrompt));
            string? input = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }
            string? code = CheckupCode.Normalize(input);
            if (code is not null)
            {
                return code;
            }
            Console.WriteLine(Strings.Get(Msg.CodeInvalid));
        }
        return null;
    }

    private string ResolveCode()
    {
        if (_options.Code is not null)
        {
            // An explicit code that fails normalization is an error; it does not fall back to the
            // file name or a prompt.
            return CheckupCode.Normalize(_options.Code)
                ?? throw new CheckupException(ExitCodes.UserError, Msg.CodeInvalid);
        }

        string? fromFile = CheckupCode.FromFileName(Environment.ProcessPath);
        if (fromFile is not null)
        {
            return fromFile;
        }

        if (!CanPrompt)
        {
            throw new CheckupException(ExitCodes.UserError, Msg.ErrNoInput);
        }

        // Blank input is not special-cased here; it goes to Normalize like any other entry, and a
        // null result uses up one of three tries.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            Console.Write(Strings.Get(Msg.CodePrompt));
            string? input = Console.ReadLine();
            string? code = CheckupCode.Normalize(input);
            if (code is not null)
            {
                return code;
            }
            Console.WriteLine(Strings.Get(Msg.CodeInvalid));
        }

        throw new CheckupException(ExitCodes.UserError, Msg.CodeInvalid);
    }

    /// <summary>Pick a server (and optional login) from the flags or a short menu.</summary>
    private (string Server, string? User) ResolveServerAndUser()
    {
        string? user = string.IsNullOrWhiteSpace(_options.User) ? null : _options.User.Trim();

        // An explicit server skips discovery and the authentication question; the user flag is
        // used as given.
        if (!string.IsNullOrWhiteSpace(_options.Server))
        {
            return (_options.Server.Trim(), user);
        }

        IReadOnlyList<string> instances = InstanceDiscovery.ListLocal();
        Log.Verbose($"Local instances: {instances.Count}");

        string server;
        // Non-interactive runs take the first instance, which is the first in ListLocal's
        // case-insensitive sorted order.
        if (!CanPrompt)
        {
            if (instances.Count == 0)
            {
                throw new CheckupException(ExitCodes.UserError, Msg.ServerRequired);
            }
            server = instances[0];
        }
        else
        {
            server = PickServer(instances);
        }

        // Asked only when no user flag was given: declining Windows authentication (default yes)
        // asks for a login name.
        if (user is null && CanPrompt && !Confirm(Msg.AuthWindowsPrompt, defaultYes: true))
        {
            Console.Write(Strings.Get(Msg.UserPrompt));
            user = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(user))
            {
                throw new CheckupException(ExitCodes.UserError, Msg.ErrNoInput);
            }
        }

        return (server, user);
    }

    private static string PickServer(IReadOnlyList<string> instances)
    {
        if (instances.Count > 0)
        {
            Console.WriteLine(Strings.Get(Msg.InstancesFound));
            for (int i = 0; i < instances.Count; i++)
            {
                Console.WriteLine($"  {i + 1}. {instances[i]}");
            }
            Console.WriteLine(Strings.Get(Msg.InstanceOther));

            Console.Write(Strings.Get(Msg.ServerChoosePrompt));
            string? choice = Console.ReadLine()?.Trim();
            // Enter picks the first listed instance.
            if (string.IsNullOrEmpty(choice))
            {
                return instances[0];
            }
            // NumberStyles.None rejects signs and spaces, so "+1" is not an index; an out-of-range
            // number such as "5" with three instances falls through and is used as a server name.
            if (int.TryParse(choice, NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                && index >= 1 && index <= instances.Count)
            {
                return instances[index - 1];
            }
            // "0" means other and falls through to the typed-name prompt, which is also the only
            // path when no instances were found.
            if (choice != "0")
            {
                return choice;
            }
        }

        Console.Write(Strings.Get(Msg.ServerTypePrompt));
        string? typed = Console.ReadLine()?.Trim();
        if (!string.IsNullOrEmpty(typed))
        {
            return typed;
        }
        throw new CheckupException(ExitCodes.UserError, Msg.ServerRequired);
    }

    /// <summary>Read the SQL login password without echoing it, or from the environment.</summary>
    private static SecureString ReadPassword()
    {
        var typed = new StringBuilder();
        // The environment variable takes precedence over the prompt and is the only source when
        // input is redirected.
        string? fromEnv = Environment.GetEnvironmentVariable(Program.PasswordVariable);
        if (!string.IsNullOrEmpty(fromEnv))
        {
            typed.Append(fromEnv);
        }
        else
        {
            if (!CanPrompt)
            {
                throw new CheckupException(ExitCodes.UserError, Msg.PasswordRequired);
            }

            Console.Write(Strings.Get(Msg.PasswordPrompt));
            while (true)
            {
                // intercept: true keeps keys from echoing; Backspace trims the buffer and other
                // control keys are dropped.
                ConsoleKeyInfo key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter)
                {
                    break;
                }
                if (key.Key == ConsoleKey.Backspace)
                {
                    if (typed.Length > 0)
                    {
                        typed.Length--;
                    }
                    continue;
                }
                if (!char.IsControl(key.KeyChar))
                {
                    typed.Append(key.KeyChar);
                }
            }
            Console.WriteLine();
        }

        // An empty password from either source is rejected rather than attempting a login without
        // one.
        if (typed.Length == 0)
        {
            throw new CheckupException(ExitCodes.UserError, Msg.PasswordRequired);
        }

        string secret = typed.ToString();
        // Registered before connecting so any SQL error text that echoes it is masked by Scrub and
        // the verbose log.
        Redactor.Register(secret);
        var secure = new SecureString();
        foreach (char c in secret)
        {
            secure.AppendChar(c);
        }
        // ConnectionFactory.Create takes its own copy per attempt, so RunAsync can dispose this
        // one after the checkup.
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>
    /// Open the connection. On an untrusted server certificate the user is
    /// offered, once, to trust the certificate and retry.
    /// </summary>
    private async Task<SqlConnection> ConnectAsync(string server, string? user, SecureString? password, CancellationToken ct)
    {
        // The loop repeats at most once more: it only continues while trust is false, and that
        // path sets it to true.
        bool trust = _options.TrustServerCertificate;
        for (; ; )
        {
            Console.WriteLine(Strings.Get(Msg.Connecting, server));
            Log.Verbose($"Connecting to {server} as {(user is null ? "Windows login" : "SQL login")}, trustCert={trust}");

            SqlConnection connection = ConnectionFactory.Create(server, trust, user, password);
            try
            {
                await connection.OpenAsync(ct).ConfigureAwait(false);
                return connection;
            }
            catch (SqlException ex)
            {
                // Each failed attempt disposes its connection before retrying or throwing, so only
                // the returned connection stays open and the caller owns it.
                await connection.DisposeAsync().ConfigureAwait(false);
                Log.Verbose($"Connect failed: SQL error {ex.Number}: {ex.Message}");

                // The certificate check runs only while trust is off; once trust is on, a
                // certificate-like error is reported as a plain connect failure.
                if (!trust && ConnectionFactory.IsUntrustedCertificate(ex))
                {
                    Console.WriteLine(Strings.Get(Msg.CertUntrusted));
                    if (CanPrompt && Confirm(Msg.CertTrustPrompt, defaultYes: false))
                    {
                        trust = true;
                        continue;
                    }
                    Console.WriteLine(Strings.Get(Msg.CertTrustHint));
                    throw new CheckupException(ExitCodes.SqlError, Msg.ErrConnect, server, ex.Number);
                }

                if (ConnectionFactory.IsLoginFailure(ex))
                {
                    throw new CheckupException(ExitCodes.SqlError, Msg.ErrLogin);
                }

                throw new CheckupException(ExitCodes.SqlError, Msg.ErrConnect, server, ex.Number);
            }
            catch (Exception ex)
            {
                await connection.DisposeAsync().ConfigureAwait(false);
                // Non-SQL failures such as cancellation are rethrown with their original stack
                // trace after disposal.
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }
    }

    /// <summary>Ask a yes/no question; Enter accepts the default.</summary>
    internal static bool Confirm(string promptKey, bool defaultYes)
    {
        // With no console input the default is taken, so yes-default questions proceed and
        // no-default ones, like trusting a certificate, decline.
        if (!CanPrompt)
        {
            return defaultYes;
        }

        Console.Write(Strings.Get(promptKey));
        return ParseYesNo(Console.ReadLine(), defaultYes);
    }

    internal static bool ParseYesNo(string? answer, bool defaultYes)
    {
        string? trimmed = answer?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return defaultYes;
        }
        // Only the first character matters: "yes" or "E..." accept, "no" or "H..." decline, and
        // anything else, e.g. "maybe", falls back to the default.
        if (trimmed.StartsWith('y') || trimmed.StartsWith('Y') || trimmed.StartsWith('e') || trimmed.StartsWith('E'))
        {
            return true;
        }
        if (trimmed.StartsWith('n') || trimmed.StartsWith('N') || trimmed.StartsWith('h') || trimmed.StartsWith('H'))
        {
            return false;
        }
        return defaultYes;
    }
}
