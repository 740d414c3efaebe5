using MyApp.Core.Catalog;

namespace App.Search;

/// <summary>
/// One app from a catalog with an optional version id and version name. The version name, when set,
/// is appended to the app name for display.
/// </summary>
public sealed record CatalogEntry(
    CatalogApp App,
    string? VersionId = null,
    string? VersionName = null)
{
    /// <summary>
    /// A blank or whitespace version name counts as absent, so no trailing " - " appears.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(VersionName) ? App.Name + " - " + VersionName : App.Name;
}
