using System.Text.Json.Serialization;

namespace MyApp.Core.Catalog;

/// <summary>
/// Одна позиция каталога.
/// </summary>
public sealed record CatalogApp(
    [property: JsonPropertyName("Name")] string Name,
    [property: JsonPropertyName("Id")] string Id,
    [property: JsonPropertyName("PurchaseDate")] string PurchaseDate = "",
    [property: JsonPropertyName("AppleId")] string AppleId = "",
    [property: JsonPropertyName("AppStoreId")] string AppStoreId = "");
