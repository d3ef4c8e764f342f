/*
 * Holds two constant tables: the process exit codes 0 to 3, and the keys of the localized
 * messages. Every Msg key comes from nameof, so its value equals the member's own name; for
 * example, Msg.Banner is "Banner". Strings.Format looks each key up in the Messages resources and
 * shows the key itself when no entry exists. Renaming a Msg member therefore changes the key,
 * which must still match the resource entry name.
 */
namespace VelleTor.Checkup;

/// <summary>Stable process exit codes (scripts branch on these).</summary>
internal static class ExitCodes
{
    /// <summary>
    /// Ok is the only success code; every failure code below it is nonzero.
    /// </summary>
    public const int Ok = 0;

    /// <summary>User-actionable error: bad argument, missing/invalid input, unknown instance.</summary>
    public const int UserError = 1;

    /// <summary>SQL error during data collection (login, connect, query).</summary>
    public const int SqlError = 2;

    /// <summary>Network error on the portal upload.</summary>
    public const int NetworkError = 3;
}

/// <summary>Keys of the localized user-facing messages (Resources/Messages.resx).</summary>
internal static class Msg
{
    public const string Banner = nameof(Banner);
    public const string ReadOnlyNote = nameof(ReadOnlyNote);
    public const string CodeUsing = nameof(CodeUsing);
    public const string CodePrompt = nameof(CodePrompt);
    public const string CodeInvalid = nameof(CodeInvalid);
    public const string InstancesFound = nameof(InstancesFound);
    public const string InstanceOther = nameof(InstanceOther);
    public const string ServerChoosePrompt = nameof(ServerChoosePrompt);
    public const string ServerTypePrompt = nameof(ServerTypePrompt);
    public const string ServerRequired = nameof(ServerRequired);
    public const string AuthWindowsPrompt = nameof(AuthWindowsPrompt);
    public const string UserPrompt = nameof(UserPrompt);
    public const string PasswordPrompt = nameof(PasswordPrompt);
    public const string PasswordRequired = nameof(PasswordRequired);
    public const string Connecting = nameof(Connecting);
    public const string CertUntrusted = nameof(CertUntrusted);
    public const string CertTrustPrompt = nameof(CertTrustPrompt);
    public const string CertTrustHint = nameof(CertTrustHint);
    public const string Running = nameof(Running);
    public const string Cancelled = nameof(Cancelled);
    public const string SummaryHeader = nameof(SummaryHeader);
    public const string SummaryServer = nameof(SummaryServer);
    public const string SummaryDatabases = nameof(SummaryDatabases);
    public const string SummaryScore = nameof(SummaryScore);
    public const string SummaryCounts = nameof(SummaryCounts);
    public const string WillSend = nameof(WillSend);
    public const string SendPrompt = nameof(SendPrompt);
    public const string NotSent = nameof(NotSent);
    public const string OutWritten = nameof(OutWritten);
    public const string Sending = nameof(Sending);
    public const string Done = nameof(Done);
    /// <summary>
    /// PostgrestErrors maps the portal error codes P0002, 22023 and 54000 to ErrExpired, ErrInvalid
    /// and ErrTooLarge. An HTTP 413 also gives ErrTooLarge, and any other rejection gives ErrServer
    /// with the HTTP status as its format argument. All of them use ExitCodes.NetworkError.
    /// </summary>
    public const string ErrExpired = nameof(ErrExpired);
    public const string ErrExpiredRetry = nameof(ErrExpiredRetry);
    public const string ErrInvalid = nameof(ErrInvalid);
    public const string ErrTooLarge = nameof(ErrTooLarge);
    public const string ErrServer = nameof(ErrServer);
    /// <summary>
    /// Uploader uses this for an HttpRequestException and for the 60-second HttpClient timeout, but
    /// not when the caller's own token cancels the request.
    /// </summary>
    public const string ErrNetwork = nameof(ErrNetwork);
    public const string ErrLogin = nameof(ErrLogin);
    public const string ErrConnect = nameof(ErrConnect);
    public const string ErrSql = nameof(ErrSql);
    public const string ErrUnexpectedResult = nameof(ErrUnexpectedResult);
    public const string ErrBadArgument = nameof(ErrBadArgument);
    public const string ErrNoInput = nameof(ErrNoInput);
    public const string ErrUnexpected = nameof(ErrUnexpected);
    public const string PressEnter = nameof(PressEnter);
    public const string Help = nameof(Help);
}
