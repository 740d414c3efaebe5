using System.Text.Json;
using System.Text.RegularExpressions;
using App.Search;
using Updater;

namespace MyApp.Core.IpaTool;

/// <summary>
/// Runs the ipatool command-line tool: sign-in, account, downloads, versions and purchase history.
/// Every run carries the keychain passphrase, is non-interactive and asks for JSON output.
/// </summary>
public sealed class IpaTool(IJobRunner runner, Func<string> toolPath, string stagingDir, string keychainPassphrase, FailureTracker? tracker = null)
    : IPackageService, BundleIdDownloader
{
    private CancellationTokenSource _quit = new();

    /// <summary>`auth info`; anything but a successful answer with an e-mail counts as signed out.</summary>
    public async Task<AccountInfo> GetAccountAsync(CancellationToken ct = default) =>
        Json(await RunAsync(["auth", "info"], null, ct)) is { } j && j.TryGetProperty("email", out var e)
            ? new AccountInfo(true, e.GetString()) : new AccountInfo(false, null);

    /// <summary>`auth login`; an empty code is left out, so Apple may ask for one (NeedsCode).</summary>
    public async Task<LoginResult> LoginAsync(string email, string password, string code, Action<string>? log = null, CancellationToken ct = default)
    {
        string[] args = ["auth", "login", "-e", email, "-p", password];
        var r = await RunAsync(code.Length > 0 ? [.. args, "--auth-code", code] : args, log, ct);
        string output = IpaToolParser.CleanOutput(r.Output);
        bool failed = !r.IsSuccess();
        bool needsCode = failed && output.Contains("code is required", StringComparison.OrdinalIgnoreCase);
        bool retryable = failed && !needsCode && Regex.IsMatch(output, "dial tcp|timeout|timed out|no such host|connection (refused|reset)|network", RegexOptions.IgnoreCase);
        // Being asked for a code means the tool works, so it does not count as a failure.
        if (!r.IsCancelled()) tracker?.Record(!failed || needsCode, IpaToolParser.FriendlyLoginError(output) is not null);
        return new LoginResult(!failed, needsCode, retryable, output);
    }

    /// <summary>Ends every ipatool run this instance still has going.</summary>
    public Task QuitAsync()
    {
        Interlocked.Exchange(ref _quit, new()).Cancel();
        return Task.CompletedTask;
    }

    /// <summary>`auth revoke`.</summary>
    public Task LogoutAsync() => RunAsync(["auth", "revoke"], null, default);

    /// <summary>Downloads by App Store ID to a file or folder; null means the staging folder.</summary>
    public Task<IpaTransferResult> DownloadAppAsync(string appId, string? outputPath, Action<string>? log, CancellationToken ct) =>
        TransferAsync(["-i", appId, "-o", outputPath ?? Staging()], log, ct);

    public Task<IpaTransferResult> DownloadBundleAsync(string bundleId, string outputPath, Action<string>? log, CancellationToken ct) =>
        TransferAsync(["-b", bundleId, "-o", outputPath], log, ct);

    /// <summary>Downloads one version (null: the latest) into the staging folder.</summary>
    public Task<CommandResult> DownloadVersionAsync(string appId, string? versionId, Action<string> onLine, CancellationToken ct) =>
        DownloadAsync(versionId is null ? ["-i", appId, "-o", Staging()] : ["-i", appId, "-o", Staging(), "--external-version-id", versionId], onLine, ct);

    /// <summary>`list-versions`: the external version ids; throws with the tool output on failure.</summary>
    public async Task<List<string>> ListVersionsAsync(string appId, CancellationToken ct)
    {
        var r = await RunAsync(["list-versions", "-i", appId], null, ct);
        ct.ThrowIfCancellationRequested();
        return Json(r) is { } j && j.TryGetProperty("externalVersionIdentifiers", out var ids)
            ? ids.EnumerateArray().Select(x => x.ToString()).ToList()
            : throw new InvalidOperationException(IpaToolParser.CleanOutput(r.Output).Trim());
    }

    /// <summary>`get-version-metadata`: the display version, null when the tool gives none.</summary>
    public async Task<string?> GetVersionNameAsync(string appId, string versionId, CancellationToken ct)
    {
        var r = await RunAsync(["get-version-metadata", "-i", appId, "--external-version-id", versionId], null, ct);
        ct.ThrowIfCancellationRequested();
        return Json(r) is { } j && j.TryGetProperty("displayVersion", out var v) ? v.GetString() : null;
    }

    /// <summary>One year of purchases; the JSON answer is read by HistoryFetcher.</summary>
    public Task<CommandResult> PurchaseHistoryAsync(int year, Action<string>? log, CancellationToken ct) =>
        RunAsync(["purchase-history", "--year", year.ToString()], log, ct);

    /// <summary>The last JSON object the tool printed, null for a failed run.</summary>
    internal static JsonElement? Json(CommandResult r)
    {
        if (!r.IsSuccess()) return null;
        foreach (var line in IpaToolParser.CleanOutput(r.Output).Split('\n').Reverse())
            try { if (line.TrimStart().StartsWith('{')) return JsonDocument.Parse(line).RootElement; }
            catch (JsonException) { }
        return null;
    }

    private string Staging() => Directory.CreateDirectory(stagingDir).FullName;

    private async Task<IpaTransferResult> TransferAsync(string[] target, Action<string>? log, CancellationToken ct)
    {
        var r = await DownloadAsync(target, log, ct);
        ct.ThrowIfCancellationRequested();
        return new IpaTransferResult(r.IsSuccess(), r.IsSuccess() ? "" : IpaToolParser.CleanOutput(r.Output));
    }

    private async Task<CommandResult> DownloadAsync(string[] target, Action<string>? log, CancellationToken ct)
    {
        var r = await RunAsync(["download", "--purchase", .. target], log, ct);
        if (!r.IsCancelled()) tracker?.Record(r.IsSuccess());
        return r;
    }

    private async Task<CommandResult> RunAsync(string[] args, Action<string>? onLine, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _quit.Token);
        return await runner.RunScript(toolPath(), [.. args, "--keychain-passphrase", keychainPassphrase, "--non-interactive", "--format", "json"], onLine, linked.Token);
    }
}

/// <summary>Who is signed in to ipatool, if anyone.</summary>
public sealed record AccountInfo(bool IsLoggedIn, string? Email);

/// <summary>
/// How a sign-in ended. NeedsCode: Apple asked for a two-factor code; IsRetryable: a network error;
/// Output: the cleaned tool output.
/// </summary>
public sealed record LoginResult(bool IsSuccess, bool NeedsCode, bool IsRetryable, string Output);
