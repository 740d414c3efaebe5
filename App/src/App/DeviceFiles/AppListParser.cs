using System.Xml.Linq;
using App.Search;

namespace App.DeviceFiles;

/// <summary>
/// Reads the apps from a home screen icon-state plist: every icon dict with a bundle id, on any
/// page or in any folder, once each; web clips are skipped.
/// </summary>
public static class AppListParser
{
    public static List<AppEntry> Parse(string iconStateXml)
    {
        var apps = new List<AppEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(iconStateXml)) return apps;
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null };
        using var reader = System.Xml.XmlReader.Create(new StringReader(iconStateXml), settings);
        foreach (var dict in XDocument.Load(reader).Descendants("dict"))
        {
            var values = new Dictionary<string, string>();
            foreach (var key in dict.Elements("key"))
                if (key.ElementsAfterSelf().FirstOrDefault() is { } value && value.Name != "key") values[key.Value] = value.Value;
            if (values.ContainsKey("webClipURL")) continue;
            if (!values.TryGetValue("bundleIdentifier", out var bundleId) && !values.TryGetValue("displayIdentifier", out bundleId)) continue;
            if (string.IsNullOrWhiteSpace(bundleId) || !seen.Add(bundleId)) continue;
            apps.Add(new AppEntry(bundleId, values.TryGetValue("displayName", out var name) && name.Length > 0 ? name : bundleId));
        }
        return apps;
    }
}
