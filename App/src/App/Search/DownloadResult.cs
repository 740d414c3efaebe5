namespace App.Search;

/// <summary>
/// The outcome of a download batch: the moved files, the failed apps, whether it was cancelled,
/// and the quota or licence message that stopped it.
/// </summary>
public sealed record DownloadResult(List<string> Files, List<DownloadFailure> Failed, bool Cancelled, string? LicenseRequired);
