namespace VelleTor.Checkup;

/// <summary>
/// The check-up service endpoint. The environment variables override the
/// production URL and key.
/// </summary>
internal static class Endpoint
{
    public const string ProductionUrl = "https://checkup-endpoint.example";

    public const string ProductionAnonKey = "<ANON_KEY>";

    public const string UrlVariable = "VELLETOR_CHECKUP_URL";
    public const string KeyVariable = "VELLETOR_CHECKUP_KEY";

    /// (url, anonKey) after applying the environment overrides.
    public static (string Url, string AnonKey) Resolve()
    {
        // Blank or whitespace-only variables fall back to the production values.
        var url = Environment.GetEnvironmentVariable(UrlVariable);
        var key = Environment.GetEnvironmentVariable(KeyVariable);
        return (
            string.IsNullOrWhiteSpace(url) ? ProductionUrl : url.Trim().TrimEnd('/'),
            string.IsNullOrWhiteSpace(key) ? ProductionAnonKey : key.Trim());
    }
}
