using Microsoft.Data.SqlClient;

namespace VelleTor.Checkup;

/// <summary>
/// Opens an <b>explicitly read-only</b> connection to the on-prem instance.
/// </summary>
/// <remarks>
/// <c>ApplicationIntent=ReadOnly</c> asks the server to treat the session as read-only (recognized by Always On availability-group listeners and Azure SQL <i>read scale-out</i> routing; a no-op on a plain primary).
/// </remarks>
internal static class ConnectionFactory
{
    public const string AppName = "VELLETOR Check-up";

    /// <param name="sqlLogin">
    /// <c>false</c> authenticates with the current Windows identity, exactly
    /// like <c>sqlcmd -E</c> or SSMS "Windows Authentication"; <c>true</c>
    /// uses SQL Server authentication instead.
    /// </param>
    public static SqlConnectionStringBuilder BuildConnectionString(
        string server,
        bool trustServerCertificate,
        bool sqlLogin) =>
        new()
        {
            DataSource = server,
            ApplicationName = AppName,
            ApplicationIntent = ApplicationIntent.ReadOnly,
            // Encrypted by default; trusting the certificate is an explicit opt-in.
            Encrypt = SqlConnectionEncryptOption.Mandatory,
            TrustServerCertificate = trustServerCertificate,
            ConnectTimeout = 30,
            IntegratedSecurity = !sqlLogin,
        };

    /// <summary>
    /// Create a connection.
    /// </summary>
    /// <param name="user"><c>null</c> for Windows authentication; otherwise a SQL login.</param>
    /// <param name="password">Required exactly when <paramref name="user"/> is not <c>null</c>.</param>
    public static SqlConnection Create(string server, bool trustServerCertificate, string? user, System.Security.SecureString? password)
    {
        // A SQL login is chosen by the user being non-null, never by the password; a null password
        // then fails at the null-forgiving Copy.
        bool sqlLogin = user is not null;
        SqlConnectionStringBuilder builder = BuildConnectionString(server, trustServerCertificate, sqlLogin);

        if (!sqlLogin)
        {
            return new SqlConnection(builder.ConnectionString);
        }

        // A copy of the supplied string: the caller still owns `password`
        // and is free to dispose it (connection pooling can outlive a scope).
        var secured = password!.Copy();
        secured.MakeReadOnly();
        // The password goes through SqlCredential rather than the connection string, so it never
        // shows up in builder.ConnectionString.
        return new SqlConnection(builder.ConnectionString, new SqlCredential(user!, secured));
    }

    /// <summary>
    /// Recognises a failure caused by a server certificate that is not
    /// trusted, so it can be explained plainly.
    /// </summary>
    public static bool IsUntrustedCertificate(SqlException ex) =>
        // 0x80090325 — "The certificate chain was issued by an authority that
        // is not trusted."
        ex.Number == unchecked((int)0x80090325)
        || ex.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase)
        && (ex.Message.Contains("trusted", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("chain", StringComparison.OrdinalIgnoreCase));

    /// <summary>Login failures worth a friendly message rather than a raw SQL error.</summary>
    public static bool IsLoginFailure(SqlException ex) =>
        ex.Number is 18456      // login failed for user
            or 18452            // login failed: untrusted domain
            or 18451;           // login failed: only administrators may connect
}
