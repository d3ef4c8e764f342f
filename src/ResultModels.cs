namespace VelleTor.Checkup;

/// One result set: its column names and its rows, kept as returned.
internal sealed record ResultSet(
    IReadOnlyList<string> Columns,
    IReadOnlyList<object?[]> Rows);

/// The result sets in execution order, the server's UTC offset in minutes and
/// the script version.
internal sealed record CheckupData(
    IReadOnlyList<ResultSet> Sets,
    int ServerUtcOffsetMinutes,
    string ScriptVersion);

/// The figures reported for a check-up run.
internal sealed record CheckupSummary(
    string ServerName,
    string Version,
    int DatabaseCount,
    int Red,
    int Yellow,
    int NotRun,
    int Score);
