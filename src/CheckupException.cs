namespace VelleTor.Checkup;

/// <summary>
/// A failure that carries an exit code and a message key that is resolved
/// against the chosen language when <see cref="LocalizedMessage"/> is read.
/// </summary>
internal sealed class CheckupException : Exception
{
    /// <param name="args">The values formatted into the message when it is read.</param>
    public CheckupException(int exitCode, string messageKey, params object[] args)
        : base(messageKey)
    {
        ExitCode = exitCode;
        MessageKey = messageKey;
        Args = args;
    }

    public int ExitCode { get; }

    /// <summary>The message key, useful for tests.</summary>
    public string MessageKey { get; }

    public object[] Args { get; }

    /// <summary>
    /// The key is resolved each time this is read, so the message follows the language chosen at
    /// that point.
    /// </summary>
    public string LocalizedMessage => Strings.Get(MessageKey, Args);
}
