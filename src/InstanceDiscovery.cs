using Microsoft.Win32;

namespace VelleTor.Checkup;

/// <summary>
/// Finds SQL Server instances installed on the local machine via the registry,
/// so the user can simply pick one instead of typing a server name.
/// </summary>
internal static class InstanceDiscovery
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

    /// <summary>
    /// Instance names under <c>Instance Names\SQL</c>, across both registry
    /// views. Returns an empty list when nothing is installed or the registry
    /// cannot be read — never throws.
    /// </summary>
    public static IReadOnlyList<string> ListLocal()
    {
        var found = new List<string>();
        if (!OperatingSystem.IsWindows())
        {
            return found;
        }

        // Both views are read because a 32-bit and a 64-bit install register under different
        // views; duplicates are skipped case-insensitively.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? instances = hive.OpenSubKey(KeyPath);
                if (instances is null)
                {
                    continue;
                }
                foreach (string name in instances.GetValueNames())
                {
                    if (!found.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        found.Add(name);
                    }
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                Log.Verbose($"Registry view {view} not readable: {ex.GetType().Name}");
            }
        }

        // Names are mapped before sorting, so "." for the default instance sorts ahead of ".\"
        // names, and the default instance becomes the first menu entry and the unattended choice.
        return found.Select(ToServerName).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Turn an instance name into something Microsoft.Data.SqlClient can
    /// connect to. The default instance is just <c>.</c>; a named instance is
    /// <c>.\NAME</c>.
    /// </summary>
    public static string ToServerName(string instance) =>
        string.Equals(instance, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "."
            : ".\\" + instance;
}
