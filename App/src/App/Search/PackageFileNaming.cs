namespace App.Search;

/// <summary>What an .ipa's iTunesMetadata.plist says of the app.</summary>
public sealed record PackageFileInfo(string BundleId, string Version, string Name)
{
    public string GetDescription() => $"{BundleId} {Version}";
}

/// <summary>Names a downloaded .ipa after the app and its version.</summary>
public static class PackageFileNaming
{
    /// <summary>Null when the file is no readable archive or has no metadata.</summary>
    public static PackageFileInfo? TryRead(string ipaPath)
    {
        try
        {
            var dict = FileManifest.LoadArchiveXml(ipaPath, "iTunesMetadata.plist")?.Root?.Element("dict");
            if (dict == null) return null;
            string Value(string key) => dict.Elements("key").FirstOrDefault(k => k.Value == key)?.ElementsAfterSelf().FirstOrDefault()?.Value ?? "";
            return new PackageFileInfo(Value("softwareVersionBundleId"), Value("bundleShortVersionString"), Value("itemName"));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A bare file name, with characters a file name cannot hold replaced.</summary>
    public static string BuildFileName(PackageFileInfo info, string appName)
    {
        string name = info.Version.Length > 0 ? $"{appName}_{info.Version}.ipa" : appName + ".ipa";
        foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }))
            name = name.Replace(c, '_');
        return name;
    }
}
