namespace App.Search;

/// <summary>
/// An app that failed to download, with the reason.
/// </summary>
public sealed record DownloadFailure(string Name, string Error);
