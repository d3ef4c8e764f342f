using System.Globalization;
using System.Resources;

namespace VelleTor.Checkup;

/// <summary>
/// Localized status / error / prompt strings for the CLI (EN/TR), read from
/// Resources/Messages.resx. The culture defaults to the UI culture; <see cref="ParseLanguage"/> maps a
/// language value onto a supported culture.
/// </summary>
internal static class Strings
{
    internal const string BaseName = "VelleTor.Checkup.Resources.Messages";

    private static readonly ResourceManager Manager = new(BaseName, typeof(Strings).Assembly);

    /// <summary>The active language; defaults to the UI culture.</summary>
    public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

    /// <summary>Looks up a localized string and formats it; falls back to the key itself if missing.</summary>
    public static string Get(string key, params object[] args) => Format(key, Culture, args);

    /// <summary>
    /// Explicit-culture lookup + format; falls back to the key itself if missing.
    /// </summary>
    public static string Format(string key, CultureInfo culture, params object[] args)
    {
        // A missing key shows the key text itself, so a resource gap never throws.
        var format = Manager.GetString(key, culture) ?? key;
        // Without args the raw text is returned unformatted, so literal braces in it need no
        // escaping.
        return args.Length == 0 ? format : string.Format(culture, format, args);
    }

    /// <summary>
    /// Maps a language value (en/tr, any case, optionally a region like tr-TR) to a culture.
    /// Unknown values return null so callers can warn and keep the default.
    /// </summary>
    public static CultureInfo? ParseLanguage(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only the part before '-' or '_' counts, so "TR_tr", "tr-TR" and "Tr" all map to the
        // neutral "tr" culture.
        var code = value.Trim().Split(new[] { '-', '_' })[0].ToLowerInvariant();
        // The neutral cultures are returned, which lets the resource manager fall back to the
        // neutral .resx files.
        return code switch
        {
            "en" => CultureInfo.GetCultureInfo("en"),
            "tr" => CultureInfo.GetCultureInfo("tr"),
            _ => null,
        };
    }
}
