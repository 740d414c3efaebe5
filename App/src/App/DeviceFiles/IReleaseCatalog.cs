using App.Search;

namespace App.DeviceFiles;

/// <summary>Lists the apps on a device, with their icons when asked.</summary>
public interface IReleaseCatalog
{
    Task<List<AppEntry>> ListAppsAsync(string udid, bool includeIcons = false, CancellationToken ct = default);
}
