/*
 * Loads an SQL script embedded in the assembly, reads a dotted version number from its header
 * text, and runs the whole script as one batch on a connection the caller has already opened. Each
 * result set's column names and rows are collected in script order, with DBNull turned into null.
 * A second query on the same connection then fetches the server's local-time offset from UTC in
 * minutes. RunAsync returns that offset and the version together with the result sets in
 * CheckupData.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace VelleTor.Checkup;

/// <summary>
/// Runs the embedded <c>checkup.sql</c> once against the connected SQL Server and returns all of its
/// result sets in order, together with the server's offset from UTC.
/// </summary>
internal static partial class CheckupRunner
{
    /// <summary>
    /// This must match the manifest resource name exactly, because a null stream from
    /// GetManifestResourceStream becomes the InvalidOperationException below.
    /// </summary>
    private const string ScriptResource = "checkup.sql";

    /// <summary>Loads the embedded <c>checkup.sql</c> resource fully into memory.</summary>
    public static string LoadScript()
    {
        using var stream = typeof(CheckupRunner).Assembly.GetManifestResourceStream(ScriptResource)
            ?? throw new InvalidOperationException("Embedded resource missing: " + ScriptResource);
        // The byte order mark check lets a BOM in the resource override the UTF-8 default.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Pulls the script version from its header (<c>check-up v&lt;n&gt;[.&lt;n&gt;...]</c>).
    /// Falls back to <c>"unknown"</c> when no version is found.
    /// </summary>
    public static string ParseScriptVersion(string script)
    {
        // Only the first match counts. For example, "check-up v3.12.1" yields "3.12.1", while
        // "check-up v" with no digit after it does not match and yields "unknown".
        var m = VersionRegex().Match(script);
        if (!m.Success)
        {
            return "unknown";
        }

        return m.Groups["v"].Value;
    }

    [GeneratedRegex(@"check-up v(?<v>[0-9]+(?:\.[0-9]+)*)", RegexOptions.CultureInvariant)]
    private static partial Regex VersionRegex();

    /// <summary>Executes the embedded script on the given connection (must already be open).</summary>
    public static async Task<CheckupData> RunAsync(SqlConnection connection, CancellationToken ct)
    {
        var script = LoadScript();
        var scriptVersion = ParseScriptVersion(script);
        Log.Verbose("Script version " + scriptVersion + ", " + script.Length + " chars");

        var results = new List<ResultSet>();
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = script;
            // The script can run for up to 900 seconds, which is 15 minutes.
            command.CommandTimeout = 900;
            await using (var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false))
            {
                // The do/while reads the first result set before calling NextResultAsync. A set
                // with no rows still adds a ResultSet that holds its column names.
                do
                {
                    // Each result set can have a different column count, so the names are read
                    // again for each set.
                    var names = new string[reader.FieldCount];
                    for (var i = 0; i < names.Length; i++)
                    {
                        names[i] = reader.GetName(i);
                    }

                    var rows = new List<object?[]>();
                    while (await reader.ReadAsync(ct).ConfigureAwait(false))
                    {
                        var row = new object?[names.Length];
                        reader.GetValues(row);
                        for (var i = 0; i < row.Length; i++)
                        {
                            // GetValues returns DBNull for SQL NULL; it is replaced so that
                            // consumers only test for null.
                            if (row[i] is DBNull)
                            {
                                row[i] = null;
                            }
                        }

                        rows.Add(row);
                    }

                    results.Add(new ResultSet(names, rows));
                }
                while (await reader.NextResultAsync(ct).ConfigureAwait(false));
            }
        }

        Log.Verbose("Result sets read: " + string.Join(",", results.Select(rs => rs.Rows.Count)));

        int offsetMinutes = 0;
        await using (var command = connection.CreateCommand())
        {
            // This runs after the script's reader is disposed, because the connection is reused.
            // On a server at UTC+3 it returns 180.
            command.CommandText = "SELECT DATEDIFF(minute, GETUTCDATE(), GETDATE());";
            command.CommandTimeout = 30;
            var value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
            offsetMinutes = Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        return new CheckupData(results, offsetMinutes, scriptVersion);
    }
}
