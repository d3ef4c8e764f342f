// Stand-in for the check-up portal (see PortalServer.cs): starts it from a settings file.
using System.Text.Json;

namespace Stubs.Portal;

/// <summary>Starts the stand-in: the settings file is the one argument, portal.json beside this file by default.</summary>
internal static class Program
{
    public static async Task Main(string[] args)
    {
        string path = args.Length > 0 ? args[0] : Path.Combine("stubs", "Portal", "portal.json");
        var settings = JsonSerializer.Deserialize<PortalSettings>(
            File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        using var server = new PortalServer(settings);
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Stop cleanly instead of the process being killed.
            e.Cancel = true;
            stop.TrySetResult();
        };
        server.Start();
        Console.WriteLine($"Portal stand-in listening on {settings.Url} (Ctrl+C stops it)");
        await stop.Task;
    }
}
