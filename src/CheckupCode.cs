using System.Text;
using System.Text.RegularExpressions;

namespace VelleTor.Checkup;

/// <summary>
/// The 8-character code shown in the check-up report, in the dashed display form
/// "XXXX-XXXX".
/// </summary>
internal static partial class CheckupCode
{
    /// Omits 0/O, 1/I and L.
    public const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";

    /// Accepts the dashed display form or the bare 8 characters; case-insensitive
    /// and whitespace-tolerant. Returns null when the input cannot be a code.
    public static string? Normalize(string? input)
    {
        // Null, empty or all-whitespace input is rejected before any character is read.
        if (string.IsNullOrWhiteSpace(input)) return null;
        var sb = new StringBuilder(8);
        foreach (var ch in input)
        {
            // Dashes and whitespace are dropped anywhere, so "dv9u 93fa" and "DV9U-93FA" both
            // normalize.
            if (ch == '-' || char.IsWhiteSpace(ch)) continue;
            var upper = char.ToUpperInvariant(ch);
            // A single character outside the alphabet rejects the whole input instead of being
            // skipped.
            if (Alphabet.IndexOf(upper, StringComparison.Ordinal) < 0) return null;
            sb.Append(upper);
        }
        // Exactly eight kept characters are required; "DV9U-93FA1" yields null.
        if (sb.Length != 8) return null;
        return sb.ToString(0, 4) + "-" + sb.ToString(4, 4);
    }

    /// "Check-Up_DV9U-93FA (7).xlsx" -> DV9U-93FA.
    /// Copies get names like "_DV9U-93FA (7)", so the code is taken from the
    /// last underscore onwards rather than split on underscores.
    public static string? FromFileName(string? pathOrName)
    {
        if (string.IsNullOrWhiteSpace(pathOrName)) return null;
        var stem = Path.GetFileNameWithoutExtension(pathOrName);
        var m = FileNameRegex().Match(stem);
        return m.Success ? Normalize(m.Groups["code"].Value) : null;
    }

    /// <summary>
    /// The lazy group with the end anchor takes the text after the last underscore, minus an
    /// optional " (n)" suffix.
    /// </summary>
    [GeneratedRegex(@"_(?<code>[^_]+?)(?:\s*\(\d+\))?$", RegexOptions.CultureInvariant)]
    private static partial Regex FileNameRegex();
}
