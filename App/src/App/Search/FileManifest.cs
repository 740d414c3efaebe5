/*
 * Tracks which app ids are present in a folder, using a JSON manifest that maps app id to file
 * name together with metadata read inside the folder's archives. Manifest reads and writes are
 * serialised through one static lock. Errors reading or writing the manifest are absorbed, and an
 * archive that cannot be read is skipped.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using App.Text;
namespace App.Search;
public static class FileManifest
{
    /// <summary>
    /// Serialises manifest access only within this process.
    /// </summary>
    private static readonly object Sync = new();
    private static string ManifestPath(string folder) => Path.Combine(folder, StringTable.StringResource304());
    /// <summary>
    /// Rewrites the whole manifest: it reads the current map, sets this app's entry (replacing an
    /// earlier file for the same id), writes a side file and moves that over the manifest, so the
    /// manifest is replaced in one step. Any failure is ignored and leaves the previous manifest in
    /// place.
    /// </summary>
    public static void RecordDownload(string folder, string appId, string filePath)
    {
        try
        {
            lock (Sync)
            {
                var map = ReadManifest(folder);
                map[appId] = Path.GetFileName(filePath);
                string path = ManifestPath(folder);
                File.WriteAllText(path + StringTable.StringResource305(), JsonSerializer.Serialize(map));
                File.Move(path + StringTable.StringResource305(), path, true);
            }
        }
        catch { }
    }
    /// <summary>
    /// A missing, unreadable or malformed manifest, or JSON null, gives an empty map, so the next
    /// write starts a fresh manifest.
    /// </summary>
    private static Dictionary<string, string> ReadManifest(string folder)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(ManifestPath(folder))) ?? new Dictionary<string, string>();
        }
        catch
        {
            return new Dictionary<string, string>();
        }
    }
    public static HashSet<string> CollectIds(string folder)
    {
        var ids = new HashSet<string>();
        if (!Directory.Exists(folder)) return ids;
        lock (Sync)
        {
            foreach (var (id, file) in ReadManifest(folder))
            {
                // An entry counts only if its stored name is a bare file name with no directory
                // part and that file still exists in this folder.
                if (Path.GetFileName(file) == file && File.Exists(Path.Combine(folder, file)))
                    ids.Add(id);
            }
        }
        // Archives add ids from their metadata even when they have no manifest entry.
        foreach (var zipPath in Directory.EnumerateFiles(folder, StringTable.StringResource306()))
        {
            try
            {
                var document = LoadArchiveXml(zipPath, StringTable.StringResource307());
                if (document == null) continue;
                // For each matching element whose text is one of the known values, the id is the
                // text of the element right after it. It must parse as a positive long and is
                // stored re-formatted, so 0042 becomes 42.
                foreach (var key in document.Descendants(StringTable.StringResource308()).Where(IsKnownTag))
                {
                    var next = key.ElementsAfterSelf().FirstOrDefault();
                    if (next != null && long.TryParse(next.Value, out long number) && number > 0L)
                        ids.Add(number.ToString());
                }
            }
            catch { }
        }
        return ids;
    }
    /// <summary>One XML entry of an archive; null when it is missing or too large.</summary>
    public static XDocument? LoadArchiveXml(string zipPath, string entryName)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var entry = archive.GetEntry(entryName);
        // Length is the uncompressed size; an entry above 2,097,152 bytes (2 MiB) is not loaded.
        if (entry == null || entry.Length > 2097152L) return null;
        using var stream = entry.Open();
        // DTDs are skipped and no resolver is set, so no external resources are fetched while
        // parsing.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader);
    }
    private static bool IsKnownTag(XElement element)
    {
        string value = element.Value;
        return value == StringTable.StringResource741() || value == StringTable.StringResource742() || value == StringTable.StringResource269();
    }
}
