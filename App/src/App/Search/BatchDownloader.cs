/*
 * Downloads a batch of catalog entries one at a time through IPackageService into a staging
 * folder, then moves each resulting file into the apps folder and records it in FileManifest and
 * the license log. Before each entry the LicenseCache quota is checked and, when licensed, the
 * license status too. A refusal or a cancellation stops the batch, while a failed download is
 * recorded and the loop moves on. The returned DownloadResult carries the moved paths, the
 * failures, the cancel flag and any abort reason.
 */
using MyApp.Core.Catalog;
using App.Text;
using Updater;
namespace App.Search;
/// <summary>Spustí sťahovanie aplikácií a po každej dokončenej presunie stiahnuté súbory do cieľovej zložky.</summary>
public sealed class BatchDownloader
{
    private readonly IPackageService _packages;
    private readonly LicenseCache _license;
    /// <summary>
    /// Staging folder shared by the whole batch; it is cleared before each entry, so the files
    /// found there afterwards are attributed to one app at a time.
    /// </summary>
    private readonly string _stagingRoot;
    private readonly string _appsRoot;
    public BatchDownloader(IPackageService packages, LicenseCache license, string stagingRoot, string appsRoot)
    {
        _packages = packages; _license = license; _stagingRoot = stagingRoot; _appsRoot = appsRoot;
    }
    /// <summary>
    /// Wraps each app as an entry with no version id or version name, so the entry overload handles all batches.
    /// </summary>
    public Task<DownloadResult> DownloadAsync(IReadOnlyList<CatalogApp> apps, Action<string>? log = null, Action<int, int, string>? progress = null, CancellationToken ct = default) =>
        DownloadAsync(apps.Select(a => new CatalogEntry(a, null, null)).ToList(), log, progress, ct);
    /// <summary>
    /// Processes entries strictly in order. An empty list still creates both folders and returns an
    /// empty result. The abort reason stays null unless a quota or license check refuses.
    /// </summary>
    public async Task<DownloadResult> DownloadAsync(IReadOnlyList<CatalogEntry> apps, Action<string>? log = null, Action<int, int, string>? progress = null, CancellationToken ct = default)
    {
        var downloaded = new List<string>();
        var failed = new List<DownloadFailure>();
        string? abort = null; bool cancelled = false;
        Directory.CreateDirectory(_stagingRoot);
        Directory.CreateDirectory(_appsRoot);
        for (int i = 0; i < apps.Count; i++)
        {
            var entry = apps[i];
            // Cancellation is polled only between entries; a request during a download is seen
            // through the download result further down.
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            // Asks for room for one download before starting it, so the batch stops at the first
            // entry the quota no longer covers, and earlier entries keep their files.
            var precheck = _license.CheckQuota(1);
            if (!precheck.Allowed)
            {
                abort = precheck.Reason;
                log?.Invoke(precheck.Reason);
                break;
            }
            if (_license.IsLicensed())
            {
                var status = await _license.ValidateLicenseAsync(ct);
                if (!status.Allowed)
                {
                    abort = status.Reason;
                    log?.Invoke(status.Reason);
                    break;
                }
            }
            // Progress is 1-based: the third of five entries reports (3, 5, name).
            progress?.Invoke(i + 1, apps.Count, entry.DisplayName);
            log?.Invoke(entry.VersionId != null
                ? $"{StringTable.StringResource734()}{i + 1}{StringTable.StringResource102()}{apps.Count}{StringTable.StringResource735()}{entry.App.Name}{StringTable.StringResource736()}{entry.VersionName ?? entry.VersionId}"
                : $"{StringTable.StringResource734()}{i + 1}{StringTable.StringResource102()}{apps.Count}{StringTable.StringResource735()}{entry.App.Name}{StringTable.StringResource737()}{entry.App.Id}{StringTable.StringResource738()}");
            // Clears leftovers in staging first, so the files found after the download can only
            // belong to this app.
            foreach (var f in Directory.GetFiles(_stagingRoot, StringTable.StringResource306())) TryDeleteStagingFile(f);
            var lines = new List<string>();
            // Each output line is logged live and also kept, so a failure reason can be built from
            // the whole output.
            var result = await _packages.DownloadVersionAsync(entry.App.Id, entry.VersionId, line => { lines.Add(line); log?.Invoke(line); }, ct);
            if (result.IsCancelled()) { cancelled = true; break; }
            var files = Directory.GetFiles(_stagingRoot, StringTable.StringResource306());
            // A reported success that leaves no matching file in staging still counts as a
            // failure. The reason is built from all collected lines joined by newlines.
            if (!result.IsSuccess() || files.Length == 0)
            {
                string reason = IpaToolParser.Humanize(string.Join('\n', lines));
                log?.Invoke(StringTable.StringResource739() + entry.DisplayName + StringTable.StringResource740() + reason);
                failed.Add(new DownloadFailure(entry.DisplayName, reason));
                continue;
            }
            foreach (var file in files)
            {
                // One entry can yield several files. Each is moved, recorded in the manifest under
                // the same app id (so the manifest keeps the last one moved) and appended to the
                // license log.
                string moved = MoveToAppsFolder(file, entry.App.Name, log);
                downloaded.Add(moved);
                FileManifest.RecordDownload(_appsRoot, entry.App.Id, moved);
                _license.AppendLogEntry(Path.GetFileName(moved));
            }
            // Licensed state is read before RecordUsage, so whether the counter is incremented
            // depends on the state before this download's usage is recorded.
            bool licensed = _license.IsLicensed();
            _license.RecordUsage(1);
            if (licensed)
                await _license.IncrementCounterAsync(ct);
        }
        return new DownloadResult(downloaded, failed, cancelled, abort);
    }
    private string MoveToAppsFolder(string file, string appName, Action<string>? log)
    {
        // Keeps the staged file name unless PackageFileNaming can read the file; in that case the
        // name is rebuilt from the read info and the app name. An existing file with that name is
        // overwritten.
        string dest = Path.Combine(_appsRoot, Path.GetFileName(file));
        var info = PackageFileNaming.TryRead(file);
        if (info != null) dest = Path.Combine(_appsRoot, PackageFileNaming.BuildFileName(info, appName));
        File.Move(file, dest, true);
        log?.Invoke(StringTable.StringResource302() + Path.GetFileName(dest));
        if (info != null && log != null) log(StringTable.StringResource303() + info.GetDescription());
        return dest;
    }
    private static void TryDeleteStagingFile(string path)
    {
        // Errors are ignored so that a leftover that cannot be deleted does not stop the batch.
        try { File.Delete(path); } catch { }
    }
}
