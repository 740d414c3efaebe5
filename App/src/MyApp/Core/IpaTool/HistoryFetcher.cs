using System.Globalization;
using System.Text;
using System.Text.Json;
using App.Search;
using MyApp.Core.Catalog;

namespace MyApp.Core.IpaTool;

/// <summary>Fetches the purchase history year by year through ipatool.</summary>
public static class HistoryFetcher
{
    /// <summary>
    /// Walks the years from toYear down to fromYear, reporting (1-based i, n, year). A year that
    /// fails or gives no readable JSON goes to MissingYears; cancellation sets Cancelled.
    /// </summary>
    public static async Task<PurchaseHistoryResult> GetPurchaseHistoryAsync(IpaTool ipatool, Action<int, int, int>? progress, CancellationToken ct, int toYear, int fromYear)
    {
        var apps = new List<CatalogApp>();
        var missing = new List<int>();
        var output = new StringBuilder();
        int n = Math.Max(0, toYear - fromYear + 1);
        for (int i = 0; i < n; i++)
        {
            int year = toYear - i;
            progress?.Invoke(i + 1, n, year);
            var r = await ipatool.PurchaseHistoryAsync(year, null, ct);
            if (r.IsCancelled() || ct.IsCancellationRequested) return new(false, true, output.ToString().Trim(), missing, apps);
            List<CatalogApp>? got = null;
            try { if (IpaTool.Json(r) is { } j && j.TryGetProperty("apps", out var a)) got = a.Deserialize<List<CatalogApp>>(); }
            catch (JsonException) { }
            if (got is null) { missing.Add(year); output.AppendLine($"{year}: {IpaToolParser.CleanOutput(r.Output).Trim()}"); }
            else apps.AddRange(got);
        }
        return new(missing.Count == 0 || missing.Count < n, false, output.ToString().Trim(), missing, apps);
    }

    /// <summary>Newest purchase first (dates as d.M.yyyy), undated last, then by name.</summary>
    public static List<CatalogApp> SortApps(IEnumerable<CatalogApp> apps) =>
        apps.OrderByDescending(a => DateTime.TryParseExact(a.PurchaseDate, "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue)
            .ThenBy(a => a.Name).ToList();
}

/// <summary>
/// The purchases of a range of years. Success is false only when no year was fetched; Output
/// holds the failed years' tool output.
/// </summary>
public sealed record PurchaseHistoryResult(bool Success, bool Cancelled, string Output, List<int> MissingYears, List<CatalogApp> Apps)
{
    /// <summary>The first year after the last missing one; from when none is missing.</summary>
    public int CompleteFrom(int from) => MissingYears.Count == 0 ? from : Math.Max(from, MissingYears.Max() + 1);
}
