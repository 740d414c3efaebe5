using System.Text.Json;

namespace Updater;

/// <summary>
/// Licence settings shipped with the program as a JSON file; the constructor parameters carry the
/// property names so System.Text.Json can fill them.
/// </summary>
public sealed class LicenseOptions(string publicKey, string? serverUrl, string? deviceId, int freeLimit, string? supportEmail, string? productInfo)
{
    /// <summary>RSA public key in XML form that licence tokens are checked against.</summary>
    public string PublicKey { get; } = publicKey;
    /// <summary>Licence server address; empty when the program has no server.</summary>
    public string? ServerUrl { get; } = serverUrl;
    /// <summary>Device id shown to the user when the server supplies none.</summary>
    public string? DeviceId { get; } = deviceId;
    public int FreeLimit { get; } = freeLimit;
    public string? SupportEmail { get; } = supportEmail;
    /// <summary>Tariff text shown in the licence window.</summary>
    public string? ProductInfo { get; } = productInfo;

    /// <summary>Number of free downloads; a negative value counts as none.</summary>
    public int GetFreeLimit() => Math.Max(0, FreeLimit);

    /// <summary>
    /// Reads the options file. Throws when it is missing, unreadable or has no public key: null
    /// options would mean "unconfigured", which lets everything through.
    /// </summary>
    public static LicenseOptions Load(string path) =>
        JsonSerializer.Deserialize<LicenseOptions>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) is { PublicKey.Length: > 0 } options
            ? options : throw new InvalidDataException("No public key in " + path);
}
