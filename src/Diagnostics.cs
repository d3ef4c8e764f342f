namespace VelleTor.Checkup;

/// <summary>
/// Scrubs secrets out of any text that might be shown to the user or logged.
/// </summary>
internal static class Redactor
{
    /// <summary>Secrets that may occur in exception messages, e.g. the SQL login password.</summary>
    private static readonly List<string> Secrets = [];

    public static void Register(string secret)
    {
        // Empty secrets are ignored, because Replace with an empty search string would throw.
        if (string.IsNullOrEmpty(secret))
        {
            return;
        }
        // Every access locks the list, so Register, Clear and Scrub may run from different
        // threads.
        lock (Secrets)
        {
            Secrets.Add(secret);
        }
    }

    public static void Clear()
    {
        lock (Secrets)
        {
            Secrets.Clear();
        }
    }

    public static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        lock (Secrets)
        {
            foreach (string secret in Secrets)
            {
                // Secrets are replaced in the order they were registered.
                text = text.Replace(secret, "***", StringComparison.Ordinal);
            }
        }
        return text;
    }
}

/// <summary>
/// Opt-in verbose logging (<c>--verbose</c>). Goes to the standard error and
/// is always scrubbed — nothing written here is allowed to contain a secret.
/// </summary>
internal static class Log
{
    public static bool Enabled { get; set; }

    /// <summary>Replaceable sink so tests can capture the output.</summary>
    public static Action<string> Sink { get; set; } = line => Console.Error.WriteLine(line);

    public static void Verbose(string message)
    {
        if (Enabled)
        {
            // Redaction happens here, so callers may pass raw exception messages.
            Sink("[verbose] " + Redactor.Scrub(message));
        }
    }
}
