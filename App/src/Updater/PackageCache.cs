/*
 * Keeps a downloaded replacement for a bundled asset in numbered version folders under an updates
 * root, with a JSON index naming the current one. GetEntry loads that index once under a lock, and
 * the load rejects paths that leave the root and files whose SHA-256 no longer matches. The active
 * path, current version and label prefer the cached entry only when it is newer than the bundled
 * version. DownloadAsync validates the package, streams and hashes it into a temp file, test-runs
 * it, then atomically rewrites the index, clears the cached entry and prunes older folders.
 * Failures delete that version's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Text;

namespace Updater
{
    public sealed class PackageCache
    {
        public const string RepositoryUrl = "https://code.example/update-owner/";

        /// <summary>
        /// Guards _cachedEntry and _entryLoaded, which GetEntry, the end of DownloadAsync and
        /// Invalidate all read or reset.
        /// </summary>
        private readonly object _lockObj = new();
        private readonly HttpClient _httpClient;
        private readonly IJobRunner _runner;
        private readonly string      _updatesDirectory;
        private readonly string      _bundledAssetPath;
        private readonly int         _bundledVersion;
        private readonly string      _allowedHost;

        public PackageCache(HttpClient httpClient, IJobRunner runner,
                 string updatesDirectory, string bundledAssetPath,
                 int bundledVersionCode, string allowedBootstrapHost)
        {
            _httpClient = httpClient;
            _runner = runner;
            _updatesDirectory = updatesDirectory;
            _bundledAssetPath = bundledAssetPath;
            _bundledVersion = bundledVersionCode;
            _allowedHost = allowedBootstrapHost;
        }

        private string GetUpdatesRoot() => Path.Combine(_updatesDirectory, StringTable.UpdatesFolderName());
        private string GetIndexPath() => Path.Combine(this.GetUpdatesRoot(), StringTable.IndexFileName());

        /// <summary>
        /// Null here means either not loaded yet or no valid index; _entryLoaded tells the two
        /// apart.
        /// </summary>
        private (int Version, string VersionName, string AbsPath)? _cachedEntry;
        private bool _entryLoaded;

        /// <summary>
        /// A null result is cached too, so an index written later is not seen until DownloadAsync
        /// or Invalidate clears _entryLoaded.
        /// </summary>
        public (int Version, string VersionName, string AbsPath)? GetEntry()
        {
            lock (_lockObj)
            { if (_entryLoaded) return _cachedEntry; _entryLoaded = true; return _cachedEntry = this.LoadEntry(); }
        }

        /// <summary>
        /// Any exception, such as a missing key, a wrong JSON type or an IO error, yields null
        /// rather than propagating.
        /// </summary>
        private (int Version, string VersionName, string AbsPath)? LoadEntry()
        {
            try
            {
                if (!File.Exists(this.GetIndexPath())) return null;
                using var doc  = JsonDocument.Parse(File.ReadAllText(this.GetIndexPath()));
                var       root = doc.RootElement;
                var version = root.GetProperty(StringTable.VersionKey()).GetInt32();
                var versionName = root.GetProperty(StringTable.VersionNameKey()).GetString() ?? StringTable.EmptyValue();
                var assetPath = root.GetProperty(StringTable.AssetPathKey()).GetString() ?? StringTable.EmptyValue();
                var sha256  = (root.GetProperty(StringTable.Sha256Key()).GetString() ?? StringTable.EmptyValue()).ToLowerInvariant();
                // Resolving the full path turns a stored value like "../x" into a location outside
                // the root, which the prefix check below then rejects.
                var fullAssetPath = Path.GetFullPath(Path.Combine(this.GetUpdatesRoot(), assetPath));
                // Appending the separator keeps a sibling folder whose name merely starts with the
                // root's name from passing the check.
                if (!fullAssetPath.StartsWith(Path.GetFullPath(this.GetUpdatesRoot()) + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(fullAssetPath))
                    return null;
                using var stream = File.OpenRead(fullAssetPath);
                // The hash is recomputed on every load, so a file changed on disk after download
                // is ignored; both sides are lowercase hex.
                if (Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != sha256)
                    return null;
                return (version, versionName, fullAssetPath);
            }
            catch { return null; }
        }

        /// <summary>
        /// A strictly newer entry wins: with bundled version 5, an entry of 7 is used, but an entry
        /// of 5 falls back to the bundled asset.
        /// </summary>
        public string GetActivePath()
            => this.GetEntry() is var entry &&
                  entry is not null &&
                  entry.Value.Version > _bundledVersion
                ? entry.Value.AbsPath
                : _bundledAssetPath;

        /// <summary>
        /// A missing entry counts as 0. With bundled 5 and an entry of 3 the result is 5, even
        /// though GetActivePath also returns the bundled asset.
        /// </summary>
        public int GetCurrentVersion() => Math.Max(_bundledVersion, this.GetEntry()?.Version ?? 0);
        /// <summary>
        /// Null whenever the bundled asset is the active one.
        /// </summary>
        public string? ActiveVersionLabel
            => this.GetEntry() is var entry &&
                  entry is not null &&
                  entry.Value.Version > _bundledVersion
                ? entry.Value.VersionName
                : default;

        /// <summary>
        /// Ordinal comparison, so the prefix must match case exactly.
        /// </summary>
        public static bool HasAllowedUrlPrefix(string url) => url.StartsWith(StringTable.AllowedUrlPrefix(), StringComparison.Ordinal);

        /// <summary>
        /// All three must hold: a newer version with a disallowed URL or host is not reported as
        /// needed.
        /// </summary>
        public bool NeedsUpdate(PackageInfo package) => package.VersionCode > this.GetCurrentVersion() && HasAllowedUrlPrefix(package.DownloadUrl) && package.IsHostAllowed(_allowedHost);

        public async Task<OperationResult> DownloadAsync(PackageInfo package, IProgress<(long Downloaded, long Total)>? progress = null, CancellationToken cancellationToken = default)
        {
            if (!package.IsHostAllowed(_allowedHost)) return new OperationResult(false, StringTable.StringEntry670());
            if (!HasAllowedUrlPrefix(package.DownloadUrl)) return new OperationResult(false, StringTable.StringEntry671());
            // Sizes from 1,000,000 to 300,000,000 bytes inclusive pass; anything else is refused
            // before any request is made.
            if (package.SizeBytes < 1_000_000L || package.SizeBytes > 300_000_000L)
                return new OperationResult(false, StringTable.StringEntry672());

            // The folder is named by version code, and the asset keeps the bundled asset's file
            // name so only the folder differs.
            var versionDirectory = Path.Combine(this.GetUpdatesRoot(), package.VersionCode.ToString());
            var assetFileName = Path.GetFileName(_bundledAssetPath);
            var assetPath = Path.Combine(versionDirectory, assetFileName);
            var tempArchivePath = Path.Combine(versionDirectory, StringTable.StringEntry673());

            try
            {
                Directory.CreateDirectory(versionDirectory);
                // Reading headers only lets the body be streamed and counted chunk by chunk
                // instead of buffered whole.
                using var resp = await _httpClient.GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                    return Fail(versionDirectory, $"{ StringTable.StringEntry674() }{ (int)resp.StatusCode }{ StringTable.MessageEnd() }");
                using var hash  = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                       long downloaded = 0L; var limitExceeded = false;
                await using (var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                await using (var file   = File.Create(tempArchivePath))
                {
                    var buffer = new byte[81920]; int read;
                    while ((read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        downloaded += read;
                        // The check runs before hashing and writing, so reading stops at the first
                        // chunk that would exceed the declared size and that chunk is never
                        // written.
                        if (downloaded > package.SizeBytes)
                        {
                            limitExceeded = true;
                            break;
                        }
                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        progress?.Report((downloaded, package.SizeBytes));
                    }
                }

                if (limitExceeded)
                    return Fail(versionDirectory, StringTable.StringEntry675());
                // A body shorter than declared is rejected too; only an exact length passes.
                if (downloaded != package.SizeBytes)
                    return Fail(versionDirectory, StringTable.StringEntry676());
                // ToHexString gives uppercase hex, hence the case-insensitive comparison with the
                // package hash.
                var actualHash = Convert.ToHexString(hash.GetHashAndReset());
                if (!string.Equals(actualHash, package.Sha256, StringComparison.OrdinalIgnoreCase))
                    return Fail(versionDirectory, StringTable.StringEntry677());

                // Only a fully verified file replaces any asset already in this version folder.
                File.Move(tempArchivePath, assetPath, true);
                MakeExecutable(assetPath);

                // The test run ends on the caller's cancellation or after 20 seconds, whichever
                // comes first.
                using var verifyCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                verifyCts.CancelAfter(TimeSpan.FromSeconds(20));
                CommandResult result;
                try   { result = await _runner.RunScript(assetPath, [], null, verifyCts.Token).ConfigureAwait(false); }
                catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    return Fail(versionDirectory, $"{ StringTable.StringEntry678() }{ exception.Message }");
                }
                if (!result.IsSuccess())
                    return Fail(versionDirectory, StringTable.StringEntry679());

                var indexDocument = JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    [StringTable.VersionKey()]  = package.VersionCode,
                    [StringTable.VersionNameKey()] = package.Version,
                    [StringTable.AssetPathKey()] = Path.Combine(package.VersionCode.ToString(), assetFileName),
                    [StringTable.Sha256Key()] = package.Sha256.ToLowerInvariant()
                });
                // Writing to a temp file and then moving it over the index means the index is
                // replaced in one step rather than rewritten in place.
                var temporaryIndexPath = this.GetIndexPath() + StringTable.TempFileSuffix();
                File.WriteAllText(temporaryIndexPath, indexDocument);
                File.Move(temporaryIndexPath, this.GetIndexPath(), true);

                // Clearing the cache makes the next GetEntry reload and re-verify the new index.
                lock (_lockObj) { _entryLoaded = false; _cachedEntry = default; }
                this.PruneOldVersions(package.VersionCode);
                return new OperationResult(true, $"{ StringTable.StringEntry680() }{ package.Version }{ StringTable.MessageEnd() }");
            }
            catch (OperationCanceledException) { DeleteDirectory(versionDirectory); return new OperationResult(false, StringTable.StringEntry681()); }
            catch (Exception exception) { DeleteDirectory(versionDirectory); return new OperationResult(false, $"{ StringTable.StringEntry682() }{ exception.Message }"); }
        }

        private static OperationResult Fail(string directory, string reason) { DeleteDirectory(directory); return new OperationResult(false, reason); }
        /// <summary>
        /// Errors are swallowed so cleanup never hides the original failure.
        /// </summary>
        private static void DeleteDirectory(string directory) { try { if (Directory.Exists(directory)) Directory.Delete(directory, true); } catch { } }
        /// <summary>
        /// On non-Windows systems it adds user, group and other execute bits; on macOS it also runs
        /// a StringTable command on the file and waits up to 15 seconds. All errors are ignored.
        /// </summary>
        private static void MakeExecutable(string filePath)
        {
            if (OperatingSystem.IsWindows()) return;
            try { File.SetUnixFileMode(filePath, File.GetUnixFileMode(filePath) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute); } catch { }
            if (!OperatingSystem.IsMacOS()) return;
            try
            {
                var xattrProcessStartInfo = new ProcessStartInfo(StringTable.XattrCommand(), [StringTable.XattrArgument1(), StringTable.XattrArgument2(), StringTable.XattrArgument3(), filePath])
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                };
                using var process = Process.Start(xattrProcessStartInfo);
                process?.WaitForExit(15000);
            }
            catch {}
        }

        /// <summary>
        /// It keeps the given version plus the newest other numeric folder. Example: folders 3, 5,
        /// 7 and "tmp" with keep 7: sorted 7, 5, 3, then drop 7, skip 5, delete 3. With keep 5
        /// instead, 7 survives and 3 is deleted; non-numeric folders are never touched.
        /// </summary>
        private void PruneOldVersions(int keepVersion)
        {
            try
            {
                foreach (var (directory, _, _) in Directory.GetDirectories(this.GetUpdatesRoot())
                    .Select(static p => (p, IsNumeric: int.TryParse(Path.GetFileName(p), out _),
                          Ver: int.TryParse(Path.GetFileName(p), out var n) ? n : -1))
                    .Where(static x => x.IsNumeric).OrderByDescending(static x => x.Ver).ToList().Where(x => x.Ver != keepVersion).Skip(1))
                    DeleteDirectory(directory);
            }
            catch {}
        }

        /// <summary>
        /// Deleting the index makes the bundled asset active again on the next GetEntry; the
        /// version folders stay on disk.
        /// </summary>
        public void Invalidate() { try { File.Delete(this.GetIndexPath()); } catch {} lock (_lockObj) { _entryLoaded = false; _cachedEntry = default; } }

        /// <summary>
        /// Trimmed text "  12\n" gives 12; a missing file, unreadable text, or a value of 0 or less
        /// all give 1.
        /// </summary>
        public static int ReadVersion(string hintFilePath)
        {
            try
            {
                if (File.Exists(hintFilePath)
                    && int.TryParse(File.ReadAllText(hintFilePath).Trim(), out var v)
                    && v > 0)
                    return v;
                return 1;
            }
            catch { return 1; }
        }
    }
}
