/*
 * Fetches per-app modified dates and icons for numeric catalog IDs over HTTP, and keeps icons on
 * disk as "<id>.png" files in a caller-given directory. GetModifiedDatesAsync and
 * DownloadIconsAsync build their requests the same way: they keep only digit IDs, drop duplicates,
 * split them into batches and query two sources in turn, asking the second source only for IDs the
 * first left unresolved. The Parse methods turn each JSON response into dictionaries keyed by the
 * InstallLocation number, written in invariant culture. Icons still missing after both sources
 * fall back to a site listing and per-ID downloads.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using App.Text;

namespace App.Search
{
    /// <summary>
    /// Загрузка иконок и дат изменения приложений каталога с кэшированием иконок на диске.
    /// </summary>
    public static class IconCatalog
    {
        /// <summary>
        /// Up to 100 IDs are joined with commas into one request URL; for example, 250 IDs become
        /// batches of 100, 100 and 50.
        /// </summary>
        private const int BatchSize = 100;

        public const string SiteIconsBaseUrl = "https://site.example/icons/";

        /// <summary>
        /// One client is shared by every request. A timeout is raised as TaskCanceledException,
        /// which is an OperationCanceledException, so the catch filters below let it propagate the
        /// same way as caller cancellation.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Извлекает словарь InstallLocation -> iconUrl из ответа каталога.
        /// </summary>
        public static Dictionary<string, string> ParseIconUrls(string json)
        {
            var result = new Dictionary<string, string>();
            using var doc = JsonDocument.Parse(json);
            // A missing "apps" property gives an empty dictionary, but malformed JSON or a
            // non-array "apps" throws to the caller.
            if (!doc.RootElement.TryGetProperty("apps", out var appsEl))
                return result;

            foreach (var entry in appsEl.EnumerateArray())
            {
                if (!entry.TryGetProperty("InstallLocation", out var locEl))
                    continue;
                // Prefers "iconUrl" and falls back to "icon"; entries with neither, or with an
                // empty value, are skipped.
                string? iconUrl = entry.TryGetProperty("iconUrl", out var iconEl)
                    ? iconEl.GetString()
                    : entry.TryGetProperty("icon", out var iconEl2)
                        ? iconEl2.GetString()
                        : null;

                if (!string.IsNullOrEmpty(iconUrl))
                    result[locEl.GetInt64().ToString(CultureInfo.InvariantCulture)] = iconUrl;
            }
            return result;
        }

        /// <summary>
        /// Извлекает словарь InstallLocation -> reference_date из ответа каталога.
        /// </summary>
        public static Dictionary<string, DateTime> ParseModifiedDates(string json)
        {
            var result = new Dictionary<string, DateTime>();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("apps", out var appsEl))
                return result;

            foreach (var entry in appsEl.EnumerateArray())
            {
                if (entry.TryGetProperty("InstallLocation", out var locEl)
                    && entry.TryGetProperty("reference_date", out var dateEl)
                    && DateTime.TryParse(dateEl.GetString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date))
                {
                    result[locEl.GetInt64().ToString(CultureInfo.InvariantCulture)] = date;
                }
            }
            return result;
        }

        /// <summary>
        /// Запрашивает даты пачками сначала у первого источника, затем у второго — только для оставшихся ID.
        /// Если ни один ответ не получен, возвращает null (решает вызывающий код).
        /// </summary>
        public static async Task<Dictionary<string, DateTime>?> GetModifiedDatesAsync(
            IEnumerable<string> locationIds, CancellationToken ct = default)
        {
            var allDates = new Dictionary<string, DateTime>();
            bool gotAnyData = false;

            // char.IsDigit also accepts non-ASCII decimal digits, so such IDs pass this filter
            // too.
            var ids = locationIds.Where(s => s.Length > 0 && s.All(char.IsDigit)).Distinct().ToList();
            // Returns null, not an empty dictionary, when no ID is usable, matching the
            // no-response case.
            if (ids.Count == 0)
                return null;

            foreach (var source in new[] { StringTable.StringResource870(), StringTable.StringResource871() })
            {
                if (ids.Count == 0) break;
                foreach (var batch in ids.Chunk(BatchSize))
                {
                    ct.ThrowIfCancellationRequested();
                    // Any failure other than cancellation, including a parse error, skips just
                    // this batch, so its IDs stay queued for the next source.
                    try
                    {
                        string json = await Http.GetStringAsync(
                            StringTable.StringResource872() + string.Join(',', batch) + StringTable.StringResource873() + source, ct);
                        var dates = ParseModifiedDates(json);
                        gotAnyData = true; // батч получен, даже если дат нет
                        foreach (var kvp in dates)
                            allDates[kvp.Key] = kvp.Value;
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }
                }
                // Removes resolved IDs so the second source gets only leftovers; if 240 of 250
                // resolved, it receives a single batch of 10.
                ids.RemoveAll(allDates.ContainsKey);
            }
            // Null means no batch from either source produced a parsed response, while an empty
            // dictionary means responses arrived without usable dates.
            return gotAnyData ? allDates : null;
        }

        /// <summary>
        /// Разбирает JSON-массив строк и возвращает только числовые ID.
        /// При ошибке разбора возвращает пустое множество.
        /// </summary>
        public static HashSet<string> ParseNumericIds(string json)
        {
            var result = new HashSet<string>();
            // Only JsonException is caught, and a root that is not an array also yields an empty
            // set.
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Array)
                    return result;

                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String)
                    {
                        var id = el.GetString();
                        if (!string.IsNullOrEmpty(id) && id.All(char.IsDigit))
                            result.Add(id);
                    }
                }
            }
            catch (JsonException) { }
            return result;
        }

        /// <summary>
        /// Отдаёт иконки из кэша, а недостающие скачивает: сначала по URL из источников каталога,
        /// затем с сайта иконок для тех ID, что там есть.
        /// </summary>
        public static async Task DownloadIconsAsync(
            IEnumerable<string> ids,
            string directory,
            Action<string, byte[]> onIconSaved,
            CancellationToken ct = default,
            string siteIconsUrl = SiteIconsBaseUrl)
        {
            // The directory is created before any cache lookup, so a fresh directory simply makes
            // every ID missing.
            Directory.CreateDirectory(directory);

            var missing = new List<string>();
            foreach (var id in ids.Where(s => s.Length > 0 && s.All(char.IsDigit)).Distinct())
            {
                ct.ThrowIfCancellationRequested();
                string path = Path.Combine(directory, id + ".png");
                // A cached file is reported through onIconSaved and skipped; an IOException while
                // reading sends the ID on to be downloaded again.
                if (File.Exists(path))
                {
                    try
                    {
                        byte[] cached = await File.ReadAllBytesAsync(path, ct);
                        onIconSaved(id, cached);
                        continue;
                    }
                    catch (IOException) { }
                }
                missing.Add(id);
            }

            foreach (var source in new[] { StringTable.StringResource870(), StringTable.StringResource871() })
            {
                if (missing.Count == 0) break;

                var savedIds = new List<string>();
                foreach (var batch in missing.Chunk(BatchSize))
                {
                    ct.ThrowIfCancellationRequested();
                    Dictionary<string, string> iconUrls;
                    try
                    {
                        string json = await Http.GetStringAsync(
                            StringTable.StringResource872() + string.Join(',', batch) + StringTable.StringResource873() + source, ct);
                        // A failed or unparsable response skips the batch, leaving its IDs in
                        // missing for the next source.
                        iconUrls = ParseIconUrls(json);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { continue; }

                    // Limits each batch to six parallel downloads; batches themselves run one
                    // after another.
                    using var semaphore = new SemaphoreSlim(6);

                    async Task DownloadAndSaveAsync(KeyValuePair<string, string> url)
                    {
                        await semaphore.WaitAsync(ct);
                        try
                        {
                            byte[] data = await Http.GetByteArrayAsync(url.Value, ct);
                            try
                            {
                                // A failed write does not stop the icon being counted and
                                // reported, because the bytes are already in memory.
                                await File.WriteAllBytesAsync(Path.Combine(directory, url.Key + ".png"), data, ct);
                            }
                            catch (IOException) { }
                            // Downloads finish concurrently, so additions to the shared list are
                            // serialized.
                            lock (savedIds)
                                savedIds.Add(url.Key);
                            onIconSaved(url.Key, data);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { }
                        finally { semaphore.Release(); }
                    }

                    // Only IDs that have a URL in the parsed response are downloaded, and the keys
                    // come from that response.
                    await Task.WhenAll(iconUrls.Select(DownloadAndSaveAsync));
                }
                // IDs downloaded from this source are removed before the next source is tried.
                missing.RemoveAll(savedIds.Contains);
            }

            // An empty siteIconsUrl turns off the site fallback.
            if (missing.Count == 0 || string.IsNullOrEmpty(siteIconsUrl))
                return;

            HashSet<string> siteIds;
            try
            {
                // The site listing is fetched once, and any failure except cancellation ends the
                // method without reporting.
                siteIds = ParseNumericIds(await Http.GetStringAsync(siteIconsUrl + StringTable.StringResource874(), ct));
            }
            catch (OperationCanceledException) { throw; }
            catch { return; }

            // Only IDs that are both still missing and in the listing are fetched here, one at a
            // time.
            foreach (var id in missing.Where(siteIds.Contains))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    // The URL is the base plus id plus ".png", so the base must end with a slash,
                    // as the default does.
                    byte[] data = await Http.GetByteArrayAsync(siteIconsUrl + id + ".png", ct);
                    try
                    {
                        await File.WriteAllBytesAsync(Path.Combine(directory, id + ".png"), data, ct);
                    }
                    catch (IOException) { }
                    onIconSaved(id, data);
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
        }
    }
}
