/*
 * Checks the registry, a system folder and PATH for an installed driver, its related versions and
 * a setup launcher. It can also open a page and run the launcher. The static checks swallow every
 * error and return false or an empty list. Off Windows, IsDriverInstalled reports true while
 * GetInstalledVersions is empty. RunSetupAsync finds the launcher, runs it through the injected
 * IJobRunner with a fixed argument list under a time limit, and maps the outcome to a success flag
 * and a message.
 */
using System.Diagnostics;
using Microsoft.Win32;
using App.Text;
using Updater;
namespace App.Search;
public sealed class AppleDriver
{
    private readonly IJobRunner _runner;
    public const string ProductId = "9NP83LWLPZ9K";
    public AppleDriver(IJobRunner runner)
    {
        _runner = runner;
    }
    public static bool HasSystemInstall()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StringTable.StringResource310(), StringTable.StringResource311());
            // True only when the folder exists and holds at least one subfolder matching the
            // pattern. Any error, such as access being denied, returns false.
            return Directory.Exists(dir) && Directory.EnumerateDirectories(dir, StringTable.StringResource312()).Any();
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Re-reads the registry on every access. It is always false off Windows, because
    /// GetInstalledVersions returns an empty list there.
    /// </summary>
    public static bool IsInstalled => GetInstalledVersions().Count > 0;
    public static bool IsDriverInstalled()
    {
        // Off Windows this reports installed, so callers never try setup there.
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(StringTable.StringResource313());
            // Checks, in order: known edition keys, the system folder, then uninstall display
            // names; any hit returns true.
            if (key != null && key.GetSubKeyNames().Any(IsKnownEdition)) return true;
            if (HasSystemInstall()) return true;
            // Both uninstall roots are scanned. A subkey whose display value contains either of
            // two names, ignoring case, counts as installed.
            foreach (var path in new[] { StringTable.StringResource314(), StringTable.StringResource315() })
            {
                using var uninstall = Registry.LocalMachine.OpenSubKey(path);
                if (uninstall == null) continue;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    using var sub = uninstall.OpenSubKey(name);
                    if (sub?.GetValue(StringTable.StringResource316()) is string display
                        && (display.Contains(StringTable.StringResource317(), StringComparison.OrdinalIgnoreCase) || display.Contains(StringTable.StringResource318(), StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
            }
        }
        catch { }
        // Reached when nothing matched or when any registry access threw.
        return false;
    }
    /// <summary>
    /// Exact, case-insensitive match against four fixed subkey names.
    /// </summary>
    private static bool IsKnownEdition(string name) =>
        name.Equals(StringTable.StringResource743(), StringComparison.OrdinalIgnoreCase)
        || name.Equals(StringTable.StringResource744(), StringComparison.OrdinalIgnoreCase)
        || name.Equals(StringTable.StringResource745(), StringComparison.OrdinalIgnoreCase)
        || name.Equals(StringTable.StringResource746(), StringComparison.OrdinalIgnoreCase);
    private static string? FindLauncher()
    {
        // Searches each PATH entry for the launcher; a missing PATH variable gives no entries and
        // so null.
        foreach (var dir in (Environment.GetEnvironmentVariable(StringTable.StringResource319()) ?? StringTable.StringResource18()).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Entries are trimmed of surrounding spaces. An entry that makes the path check
                // throw is skipped.
                string candidate = Path.Combine(dir.Trim(), StringTable.StringResource320());
                if (File.Exists(candidate)) return candidate;
            }
            catch { }
        }
        return null;
    }
    /// <summary>
    /// Searches PATH afresh on every read.
    /// </summary>
    public static bool HasLaunchPath => FindLauncher() != null;
    public static List<string> GetInstalledVersions()
    {
        var versions = new List<string>();
        if (!OperatingSystem.IsWindows()) return versions;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StringTable.StringResource321());
            if (key == null) return versions;
            foreach (var name in key.GetSubKeyNames())
            {
                // Only subkeys starting with one of two prefixes, ignoring case, are turned into
                // versions.
                if (name.StartsWith(StringTable.StringResource322(), StringComparison.OrdinalIgnoreCase) || name.StartsWith(StringTable.StringResource323(), StringComparison.OrdinalIgnoreCase))
                {
                    var parts = name.Split('_');
                    // A key name with no underscore gets an empty second part rather than an index
                    // error.
                    versions.Add(parts[0].Replace(StringTable.StringResource324(), StringTable.StringResource18()) + StringTable.StringResource296() + (parts.Length > 1 ? parts[1] : StringTable.StringResource18()));
                }
            }
        }
        catch { }
        return versions;
    }
    /// <summary>
    /// Starts the target through the shell so its default handler opens it. Any failure to start
    /// returns false instead of throwing.
    /// </summary>
    public static bool OpenPage()
    {
        try
        {
            Process.Start(new ProcessStartInfo(StringTable.StringResource325()) { UseShellExecute = true });
            return true;
        }
        catch
        {
            return false;
        }
    }
    public async Task<(bool, string)> RunSetupAsync(Action<string>? onLine = null, CancellationToken ct = default, TimeSpan? timeout = null)
    {
        string? launcher = FindLauncher();
        // With no launcher on PATH, setup fails at once without running anything.
        if (launcher == null) return (false, StringTable.StringResource747());
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Setup is limited to 8 minutes unless a timeout is passed; the linked source also follows
        // the caller's token.
        cts.CancelAfter(timeout ?? TimeSpan.FromMinutes(8));
        var args = new[]
        {
            StringTable.StringResource748(), StringTable.StringResource749(), StringTable.StringResource750(),
            StringTable.StringResource751(), StringTable.StringResource752(), StringTable.StringResource753(),
            StringTable.StringResource754(), StringTable.StringResource755(), StringTable.StringResource756()
        };
        // The runner gets the linked token, so either the caller's cancel or the time limit stops
        // it.
        var result = await _runner.RunScript(launcher, args, onLine, cts.Token);
        if (result.IsSuccess()) return (true, StringTable.StringResource18());
        // A caller cancellation is checked before a generic cancelled result, so a timeout is told
        // apart from the caller's own cancel.
        if (ct.IsCancellationRequested) return (false, StringTable.StringResource757());
        if (result.IsCancelled()) return (false, StringTable.StringResource758());
        // Any other failure reports the runner's exit code inside the message.
        return (false, $"{StringTable.StringResource759()}{result.GetExitCode()}{StringTable.StringEntry701()}");
    }
}
