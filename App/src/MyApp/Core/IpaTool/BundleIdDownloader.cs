namespace MyApp.Core.IpaTool;

/// <summary>Downloads an .ipa by App Store ID or by bundle ID to the given path.</summary>
public interface BundleIdDownloader
{
    Task<IpaTransferResult> DownloadAppAsync(string appId, string? outputPath, Action<string>? log, CancellationToken ct);
    Task<IpaTransferResult> DownloadBundleAsync(string bundleId, string outputPath, Action<string>? log, CancellationToken ct);
}

/// <summary>How a download ended; Error is the cleaned tool output, "" on success.</summary>
public sealed record IpaTransferResult(bool Ok, string Error);
