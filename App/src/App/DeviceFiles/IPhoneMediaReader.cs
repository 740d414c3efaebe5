using App.Search;

namespace App.DeviceFiles;

/// <summary>
/// Reads photos and videos from a device's camera roll. Cancellation throws
/// OperationCanceledException; other failures throw with a message fit to show the user.
/// </summary>
public interface IPhoneMediaReader
{
    Task<List<FileEntry>> ListAsync(string udid, Action<int>? progress, CancellationToken ct);

    Task ThumbnailsAsync(string udid, IReadOnlyList<FileEntry> files, Action<FileEntry, byte[]> onThumb, CancellationToken ct);

    /// <summary>Progress gets (i, n, name, done, size); returns the local paths.</summary>
    Task<List<string>> ExportAsync(string udid, IReadOnlyList<FileEntry> files, string folder, Action<int, int, string, long, long>? progress, CancellationToken ct);
}
