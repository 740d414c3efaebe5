using MyApp.Core.Catalog;

namespace App.Search;

/// <summary>
/// One app from a catalog with an optional tag and label. The label, when set,
/// is appended to the app name for display.
/// </summary>
public sealed record CatalogEntry(
    CatalogApp App,
    string? Tag = null,
    string? Label = null)
{
    /// <summary>
    /// A blank or whitespace label counts as absent, so no trailing " - " appears.
    /// </summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(Label) ? App.Name + " - " + Label : App.Name;
}
