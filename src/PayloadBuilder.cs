using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelleTor.Checkup;

/// <summary>
/// Turns the ordered result sets into the review payload, showing dates as plain local wall-clock
/// time (nothing is converted - no time zone suffix). Numbers and booleans leave JSON as
/// themselves.
/// </summary>
internal static class PayloadBuilder
{
    public const string ToolName = "velletor-checkup";
    public const int SchemaVersion = 1;
    public const string RunnerVersion = "1.1.0";

    /// <summary>Result sets in procedure order.</summary>
    public static readonly string[] SetNames =
    {
        "server", "findings", "databases",
        "disks", "slowQueries", "fragmentation",
    };

    /// <summary>Columns dropped per result set.</summary>
    private static readonly Dictionary<string, string[]> DroppedColumns =
        new(StringComparer.Ordinal)
        {
            ["slowQueries"] = new[] { "Sorgu" },
        };

    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        // Keep accents/emoji readable in the written file.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false,
    };

    public static JsonObject Build(CheckupData data, DateTime generatedAtUtc)
    {
        // Fewer sets than SetNames means the procedure ended early or returned another shape; more
        // sets are allowed and the extras are ignored.
        if (data.Sets.Count < SetNames.Length)
        {
            throw new CheckupException(ExitCodes.SqlError, Msg.ErrUnexpectedResult);
        }

        var sets = new JsonObject();
        // Sets are matched by position, not by name, so SetNames must follow the procedure's
        // output order exactly.
        for (var si = 0; si < SetNames.Length; si++)
        {
            var name = SetNames[si];
            var rows = new JsonArray();
            foreach (var row in data.Sets[si].Rows)
            {
                rows.Add(RowToJson(name, data.Sets[si].Columns, row));
            }

            // Set 0 is written as one object rather than an array; rows after the first are
            // dropped.
            if (si == 0)
            {
                // Single object; an empty shape if no row (should not happen).
                sets[name] = rows.Count > 0 ? rows[0]!.DeepClone() : new JsonObject();
            }
            else
            {
                sets[name] = rows;
            }
        }

        return new JsonObject
        {
            ["tool"] = ToolName,
            ["schema"] = SchemaVersion,
            ["runnerVersion"] = RunnerVersion,
            ["scriptVersion"] = data.ScriptVersion,
            // Stamped in UTC.
            ["generatedAtUtc"] = generatedAtUtc.ToString(
                "yyyy-MM-ddTHH:mm:ss'Z'", CultureInfo.InvariantCulture),
            // Relates the server's local dates to generatedAtUtc.
            ["serverUtcOffsetMinutes"] = data.ServerUtcOffsetMinutes,
            ["sets"] = sets,
        };
    }

    /// <summary>One result-set row as an object; per-set omissions in DroppedColumns.</summary>
    private static JsonObject RowToJson(string setName, IReadOnlyList<string> columns, object?[] row)
    {
        DroppedColumns.TryGetValue(setName, out var dropped);
        var obj = new JsonObject();
        for (var i = 0; i < columns.Count; i++)
        {
            // Dropped columns are matched case-insensitively, so a column named "SORGU" is removed
            // as well.
            if (dropped is not null &&
                Array.Exists(dropped, c => string.Equals(c, columns[i], StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            obj[columns[i]] = ToJson(row[i]);
        }

        // Findings carry the rule code in Kod/Param: lift them into code/params.
        if (string.Equals(setName, "findings", StringComparison.Ordinal))
        {
            // This runs after the drop filter, so the lifted code only sees the columns that
            // survived it.
            LiftRuleCode(obj);
        }

        return obj;
    }

    /// <summary>
    /// Replaces the Kod/Param columns with a single "code" plus a "params" object; the columns
    /// are removed whenever they are present, even from a row without usable code text.
    /// </summary>
    private static void LiftRuleCode(JsonObject finding)
    {
        // Both keys are looked up before any removal, so each pair's value is still in hand when
        // the column goes.
        var codePair = finding.FirstOrDefault(kv => string.Equals(kv.Key, "Kod", StringComparison.OrdinalIgnoreCase));
        var paramPair = finding.FirstOrDefault(kv => string.Equals(kv.Key, "Param", StringComparison.OrdinalIgnoreCase));
        if (codePair.Key is not null)
        {
            finding.Remove(codePair.Key);
        }
        if (paramPair.Key is not null)
        {
            finding.Remove(paramPair.Key);
        }

        string? code = codePair.Value is JsonValue k && k.TryGetValue<string>(out var codeText)
            ? codeText.Trim() : null;
        // A row with no code, or only whitespace, loses Kod/Param and gets neither "code" nor
        // "params".
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        finding["code"] = code;
        string? paramText = paramPair.Value is JsonValue p && p.TryGetValue<string>(out var paramValue) ? paramValue : null;
        finding["params"] = ParseParams(paramText);
    }

    /// <summary>
    /// Finding parameters are a small JSON object; anything unparsable (corrupted text or a
    /// bare scalar) is dropped.
    /// </summary>
    internal static JsonObject ParseParams(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return new JsonObject();
        }
        try
        {
            // Text that parses to an array or a scalar is not an object, so it also gives an empty
            // object.
            return JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        }
        catch (JsonException)
        {
            Log.Verbose("Finding parameters are not valid JSON; sent as {}.");
            return new JsonObject();
        }
    }

    /// <summary>One result-set cell as a JSON value.</summary>
    internal static JsonNode? ToJson(object? value) => value switch
    {
        null or DBNull => null,
        string s => JsonValue.Create(s),
        bool b => JsonValue.Create(b),
        // Wall-clock ISO text, no offset.
        DateTime d => JsonValue.Create(d.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
        DateTimeOffset o => JsonValue.Create(o.DateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
        decimal m => JsonValue.Create(m),
        double f when double.IsFinite(f) => JsonValue.Create(f),
        double => null,
        float f when float.IsFinite(f) => JsonValue.Create((double)f),
        float => null,
        byte or sbyte or short or ushort or int or uint or long =>
            JsonValue.Create(Convert.ToInt64(value, CultureInfo.InvariantCulture)),
        ulong u => JsonValue.Create(u),
        byte[] bytes => JsonValue.Create(Convert.ToHexString(bytes)),
        _ => JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture)),
    };

    public static CheckupSummary Summarize(CheckupData data)
    {
        // Server detail is the first row of set 0.
        var server = data.Sets.Count > 0 && data.Sets[0].Rows.Count > 0
            ? data.Sets[0] : null;
        string Cell(string column)
        {
            if (server is null) { return string.Empty; }
            var idx = IndexOf(server.Columns, column);
            return idx >= 0 ? Convert.ToString(server.Rows[0][idx], CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        }

        // One rule can emit several rows: count distinct findings at their highest priority
        // (1, 2 and 9 are counted).
        var red = 0;
        var yellow = 0;
        var notRun = 0;
        // A missing findings set or Oncelik column leaves all three counts at zero.
        if (data.Sets.Count > 1)
        {
            var findings = data.Sets[1];
            var priorityCol = IndexOf(findings.Columns, "Oncelik");
            var codeCol = IndexOf(findings.Columns, "Kod");
            if (priorityCol >= 0)
            {
                var best = new Dictionary<string, int>(StringComparer.Ordinal);
                for (var ri = 0; ri < findings.Rows.Count; ri++)
                {
                    var row = findings.Rows[ri];
                    // Rows with no priority are left out, so they never reach any count.
                    if (row[priorityCol] is null or DBNull)
                    {
                        continue;
                    }
                    // This throws on priority text that is not a number; one bad cell fails the
                    // whole summary.
                    var severity = Convert.ToInt32(row[priorityCol], CultureInfo.InvariantCulture);
                    // Codes are trimmed here as in LiftRuleCode, so "X1 " and "X1" count as one
                    // finding.
                    var rule = codeCol >= 0
                        ? (Convert.ToString(row[codeCol], CultureInfo.InvariantCulture) ?? string.Empty).Trim()
                        : string.Empty;
                    // Key by rule code; uncoded rows may not collapse distinct findings.
                    var key = rule.Length > 0
                        ? "code:" + rule
                        : "row:" + ri.ToString(CultureInfo.InvariantCulture);
                    // Lower numbers rank higher: rule X seen at 2 and then at 1 keeps 1.
                    best[key] = best.TryGetValue(key, out var prev) ? Math.Min(prev, severity) : severity;
                }
                foreach (var level in best.Values)
                {
                    // Priorities other than 1, 2 and 9 are kept in best but counted nowhere.
                    switch (level)
                    {
                        case 1: red++; break;
                        case 2: yellow++; break;
                        case 9: notRun++; break;
                    }
                }
            }
        }

        var databaseCount = data.Sets.Count > 2 ? data.Sets[2].Rows.Count : 0;

        // Priority-9 findings do not lower the score. Example: 3 at priority 1 and 10 at priority
        // 2 give 100-45-40=15; 7 at priority 1 give -5, which is clamped to 0.
        var score = Math.Max(0, 100 - 15 * red - 4 * yellow);
        return new CheckupSummary(
            Cell("SunucuAdi"),
            Cell("SurumAdi"),
            databaseCount,
            red, yellow, notRun,
            score);
    }

    private static int IndexOf(IReadOnlyList<string> columns, string name)
    {
        for (var i = 0; i < columns.Count; i++)
        {
            if (string.Equals(columns[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>JSON text of the payload (on-the-wire or pretty for the file).</summary>
    public static string Serialize(JsonNode node, bool indented = false)
    {
        // A copy is made so that the shared JsonOptions instance is never changed.
        var opts = indented
            ? new JsonSerializerOptions(JsonOptions) { WriteIndented = true }
            : JsonOptions;
        return node.ToJsonString(opts);
    }
}
