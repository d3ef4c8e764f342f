// Stand-in for SQL Server: a small TDS 7.4 server on a loopback port, for trying and testing the
// check-up where no SQL Server can be had. It is not SQL Server: it checks one SQL login, parses
// each batch with Microsoft's T-SQL parser, and answers the check-up script with the result sets
// of a data file.
namespace Stubs.SqlServer;

/// <summary>Starts the stand-in: <c>--port N --user NAME --password SECRET --data FILE</c>.</summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            settings[args[i].TrimStart('-')] = args[i + 1];
        }
        if (!settings.TryGetValue("user", out string? user) || !settings.TryGetValue("password", out string? password)
            || !settings.TryGetValue("data", out string? data))
        {
            Console.Error.WriteLine("usage: --port N --user NAME --password SECRET --data FILE");
            return 1;
        }
        int port = settings.TryGetValue("port", out string? text) ? int.Parse(text) : 14330;

        using var server = new TdsServer(port, user, password, ResultSetFile.Load(data), Console.WriteLine);
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Stop cleanly instead of the process being killed.
            e.Cancel = true;
            stop.TrySetResult();
        };
        server.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} (Ctrl+C stops it)");
        await stop.Task;
        return 0;
    }
}
