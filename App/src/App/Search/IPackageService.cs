using Updater;

namespace App.Search;

/// <summary>
/// Downloads one app (a given version, or the latest when versionId is null) into the staging
/// folder, handing each output line to onLine.
/// </summary>
public interface IPackageService
{
    Task<CommandResult> DownloadVersionAsync(string appId, string? versionId, Action<string> onLine, CancellationToken ct);
}
