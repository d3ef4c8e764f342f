// Part of the SQL Server stand-in: the data file that holds the instance it plays.
using System.Text.Json;

namespace Stubs.SqlServer;

/// <summary>One result set of the data file: column names and rows of JSON values.</summary>
internal sealed record StubResultSet(string[] Columns, JsonElement[][] Rows)
{
    /// <summary>
    /// The SQL type of a column, from its values: 's' nvarchar, 'b' bigint, 'f' float, 't' bit.
    /// A column of numbers is float as soon as one of them is a fraction; a column of nulls is
    /// nvarchar.
    /// </summary>
    public char ColumnType(int column)
    {
        char type = 's';
        foreach (JsonElement[] row in Rows)
        {
            JsonElement value = row[column];
            switch (value.ValueKind)
            {
                case JsonValueKind.String: return 's';
                case JsonValueKind.True or JsonValueKind.False: return 't';
                case JsonValueKind.Number when !value.TryGetInt64(out _): return 'f';
                case JsonValueKind.Number: type = 'b'; break;
            }
        }
        return type;
    }
}

/// <summary>
/// Reads the data file: <c>{"resultSets": [{"name": ..., "columns": [...], "rows": [[...], ...]}]}</c>,
/// the sets in the order the check-up script returns them.
/// </summary>
internal static class ResultSetFile
{
    public static IReadOnlyList<StubResultSet> Load(string path)
    {
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
        return document.RootElement.GetProperty("resultSets").EnumerateArray()
            .Select(set => new StubResultSet(
                set.GetProperty("columns").EnumerateArray().Select(c => c.GetString()!).ToArray(),
                set.GetProperty("rows").EnumerateArray()
                    .Select(row => row.EnumerateArray().Select(v => v.Clone()).ToArray()).ToArray()))
            .ToList();
    }
}
