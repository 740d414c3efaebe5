using App.Search;
using Updater;

namespace App.DeviceFiles;

/// <summary>What an install run did: devices that got at least one app, app names installed, "name: reason" failures.</summary>
public sealed record InstallResult(List<string> InstalledUdids, List<string> Succeeded, List<string> Failed, bool Cancelled);

/// <summary>Lists the .ipa files and installs them on iPhones.</summary>
public sealed class InstallService(IDeviceClient devices, string appsDir)
{
    /// <summary>The .ipa files in the folder (the Apps folder when none is given), newest first.</summary>
    public List<FileInfo> ListIpaFiles(string? folder)
    {
        var dir = new DirectoryInfo(string.IsNullOrWhiteSpace(folder) ? appsDir : folder);
        if (!dir.Exists) return new();
        return dir.GetFiles("*.ipa").OrderByDescending(f => f.LastWriteTimeUtc).ToList();
    }

    /// <summary>Installs every file on every device, one at a time; cancellation stops the run.</summary>
    public async Task<InstallResult> InstallAsync(IReadOnlyList<FileInfo> files, IReadOnlyList<DeviceEntry> targets, Action<string> log, Action<int, int, string>? onItem, CancellationToken ct)
    {
        var result = new InstallResult(new(), new(), new(), false);
        int n = files.Count * targets.Count, i = 0;
        foreach (var device in targets)
            foreach (var file in files)
            {
                if (ct.IsCancellationRequested) return result with { Cancelled = true };
                onItem?.Invoke(++i, n, file.Name);
                CommandResult r = await devices.InstallAppAsync(device, file.FullName, log, ct);
                if (r.IsCancelled()) return result with { Cancelled = true };
                if (r.IsSuccess())
                {
                    result.Succeeded.Add(file.Name);
                    if (!result.InstalledUdids.Contains(device.Udid)) result.InstalledUdids.Add(device.Udid);
                }
                else result.Failed.Add(file.Name + ": " + IpaToolParser.Humanize(r.Output));
            }
        return result;
    }
}
