/*
 * Unit tests for the core rules: per-account history files, synonym matching, progress-line
 * parsing, catalog de-duplication, manifest reading, removal of recent downloads, and quota stops
 * during batch downloads. xUnit creates a new instance for each test. Each instance works in its
 * own uniquely named temp folder, which the constructor creates and Dispose deletes, so files
 * never carry over from one test to the next.
 */
using App.Search;
using App.Text;
using MyApp.Core.Catalog;
using Updater;
using Xunit;

namespace MyApp.Tests;

public sealed class CoreRulesTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "corerules-" + Guid.NewGuid().ToString("N"));

    public CoreRulesTests() => Directory.CreateDirectory(dir);

    /// <summary>
    /// Deletion errors are swallowed, so a file that is still held open cannot fail a test that
    /// otherwise passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    /// <summary>
    /// Creates the parent folders and a one-character file, then moves its write time back by
    /// hoursAgo hours. The recent-downloads test relies on this: its 25-hour-old file is treated as
    /// old.
    /// </summary>
    private string Touch(string path, int hoursAgo = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "x");
        File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursAgo));
        return path;
    }

    [Fact]
    public void HistoryStore_KeepsEachAccountsHistoryApart()
    {
        string alice = HistoryStore.PathFor(dir, "alice@x.com"), bob = HistoryStore.PathFor(dir, "bob@x.com");
        // Addresses that differ only by surrounding spaces and letter case map to the same file.
        Assert.Equal(alice, HistoryStore.PathFor(dir, "  Alice@X.com "));
        HistoryStore.Save(alice, 2019, [new CatalogApp("A", "1", "2019-01-02")]);
        HistoryStore.Save(bob, 2021, [new CatalogApp("B", "2")]);

        var a = HistoryStore.Load(alice)!.Value;
        Assert.Equal(2019, a.FromYear);
        Assert.Equal([new CatalogApp("A", "1", "2019-01-02")], a.Apps);
        Assert.Equal("2", Assert.Single(HistoryStore.Load(bob)!.Value.Apps).Id);
        // An account that has no saved file loads as null, not as an empty history.
        Assert.Null(HistoryStore.Load(HistoryStore.PathFor(dir, "carol@x.com")));

        // A file from an older coverage version is re-read from next year, i.e. fetched again.
        File.WriteAllText(bob, """{"FromYear":2021,"Apps":[]}""");
        Assert.Equal(DateTime.Now.Year + 1, HistoryStore.Load(bob)!.Value.FromYear);
    }

    [Theory]
    [InlineData("alpha", "Super Upgrade Pro", true)]   // fragment inside the name, any case
    [InlineData("ALPHA", "together", true)]            // =term: whole name
    [InlineData("alpha", "Together Again", false)]     // =term is not a fragment
    [InlineData("gamma", "Super Upgrade Pro", false)]  // no rule triggered
    [InlineData("beta", "Zeta Tool", false)]           // comment line skipped
    [InlineData("al", "Super Upgrade Pro", false)]     // queries under 3 chars never match
    public void SynonymMap_Matches(string query, string name, bool expected)
    {
        // The second source has no colon, and no case depends on it; the leading # line is
        // ignored, which is why beta finds nothing.
        var map = SynonymMap.Parse("# beta: zeta\nalpha: upgrade, =Together\r\n", "no colon here");
        Assert.Equal(expected, map.Matches(query, name));
    }

    [Theory]
    [InlineData("\u001b[32m63.7% (225.3 MB)", true, 63, "225.3 MB")]
    [InlineData("PROGRESS: 14 (1 MB) 80%", true, 14, "")]
    [InlineData("Downloading app 1234%", false, 0, "")]
    [InlineData("Signing in...", false, 0, "")]
    public void ProgressParser_ReadsPercentLines(string line, bool ok, double percent, string speed)
    {
        // A percent over 100 is rejected. On failure, the out values are expected to be 0 and an
        // empty string, so the tuple check covers both outcomes.
        Assert.Equal(ok, ProgressParser.TryParseProgress(line, out double p, out string s));
        // The worked cases show how the number is read: 63.7% comes back as 63 after a leading
        // terminal color code, and in PROGRESS: 14 (1 MB) 80% the first number, 14, wins over the
        // trailing 80%.
        Assert.Equal((percent, speed), (p, s));
    }

    [Fact]
    public void CatalogReader_DistinctById_KeepsFirstInOrder()
    {
        var apps = new[] { new CatalogApp("A", "1"), new CatalogApp("B", "2"), new CatalogApp("C", "1"), new CatalogApp("D", "3") };
        // Id 1 belongs to both A and C; only A, the first, is kept, and the survivors stay in
        // order of first appearance.
        Assert.Equal(["A", "B", "D"], CatalogReader.DistinctById(apps).Select(a => a.Name));
    }

    [Fact]
    public void FileManifest_CollectIds_CountsOnlyExistingBareFiles()
    {
        // Only the manifest half is reachable: the archive scan's *.ipa pattern is a hidden StringTable name.
        Touch(Path.Combine(dir, "a.ipa"));
        Touch(Path.Combine(dir, "sub", "b.ipa"));
        File.WriteAllText(Path.Combine(dir, StringTable.StringResource304()),
            """{"1":"a.ipa","2":"gone.ipa","3":"sub/b.ipa"}""");
        // Only id 1 is counted: 2 points at a file that is not there, and 3 names a path with a
        // folder part even though that file exists. A missing folder gives an empty result, not an
        // error.
        Assert.Equal(["1"], FileManifest.CollectIds(dir));
        Assert.Empty(FileManifest.CollectIds(Path.Combine(dir, "none")));
    }

    [Fact]
    public void RecentDownloads_DeletesOnlyRecentTrackedFilesInsideFolder()
    {
        // Every candidate except other.txt carries the same suffix end, so each kept file is
        // excluded by exactly one other condition.
        string end = StringTable.StringResource309(), root = Path.Combine(dir, "dl");
        string recent = Touch(Path.Combine(root, "new" + end));
        string[] kept =
        [
            Touch(Path.Combine(root, "old" + end), hoursAgo: 25),
            Touch(Path.Combine(root, "other.txt")),
            Touch(Path.Combine(dir, "dl2", "sib" + end)),   // sibling folder sharing the prefix
            Touch(Path.Combine(dir, "out" + end)),
        ];
        string untracked = Touch(Path.Combine(root, "untracked" + end));
        var rd = new RecentDownloads();
        rd.AddUnique([recent, .. kept]);

        // Only new passes every check: it is tracked, less than a day old, carries the suffix, and
        // sits in root itself rather than in dl2, whose path merely starts with the same text. The
        // result holds file names, not full paths.
        Assert.Equal(["new" + end], rd.DeleteRecentFiles(root));
        Assert.False(File.Exists(recent));
        Assert.All(kept.Append(untracked), f => Assert.True(File.Exists(f), f));
    }

    /// <summary>
    /// Records each requested app id and reports success without writing any file, so every request
    /// it serves ends as a failed download.
    /// </summary>
    private sealed class Packages : IPackageService
    {
        public readonly List<string> Asked = [];
        public Task<CommandResult> DownloadVersionAsync(string appId, string? versionId, Action<string> onLine, CancellationToken ct)
        {
            Asked.Add(appId);
            return Task.FromResult(new CommandResult(0, "", false));
        }
    }

    [Theory]
    [InlineData(1, new string[0])]           // quota used up: stop before asking for anything
    [InlineData(0, new[] { "10", "20" })]    // no file appears, so each fails and uses no quota
    public async Task BatchDownloader_StopsAtQuotaRefusal(int used, string[] asked)
    {
        var license = new LicenseCache(new LicenseOptions("key", null, null, 1, null, null),
            new HttpLicenseServer(new HttpClient(), null), Path.Combine(dir, "lic"), new UsagePolicy(), "dev");
        license.RecordUsage(used);
        var packages = new Packages();
        var result = await new BatchDownloader(packages, license, Path.Combine(dir, "stage"), Path.Combine(dir, "out"))
            .DownloadAsync([new CatalogApp("A", "10"), new CatalogApp("B", "20")]);

        // Asked keeps request order, so the zero-use case also shows that the second app is still
        // tried after the first one fails.
        Assert.Equal(asked, packages.Asked);
        Assert.Equal(used > 0, result.LicenseRequired != null);
        Assert.Equal(asked.Length, result.Failed.Count);
        Assert.Empty(result.Files);
    }
}
