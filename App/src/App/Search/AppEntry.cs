namespace App.Search;

/// <summary>
/// An app on a device: its bundle id and name, whether it is offloaded, the Apple ID and App Store
/// id from its metadata, and its icon.
/// </summary>
public sealed record AppEntry(string BundleId, string Name, bool IsOffloaded = false)
{
    public string AppleId { get; init; } = "";
    public string AppStoreId { get; init; } = "";
    public byte[]? Icon { get; init; }
}
