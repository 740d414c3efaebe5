namespace App.Search;

/// <summary>
/// A cached item: its name, where it lives, its version and its checksum.
/// </summary>
public sealed record CacheRecord(string Name, string Location, string Version, string Checksum);
