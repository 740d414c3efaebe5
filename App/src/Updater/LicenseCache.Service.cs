namespace Updater;

public sealed partial class LicenseCache
{
    public ILicenseServer? Server => server;

    /// <summary>Tariff text from the options.</summary>
    public string? ProductInfo => config?.ProductInfo;
}
