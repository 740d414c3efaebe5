namespace App.Search;

/// <summary>Fetches the service status (notice and tool update) for a platform.</summary>
public interface IArchiveReader
{
    Task<Updater.LicenseResult?> GetAsync(string platform, CancellationToken token = default);
}
