namespace Updater;

/// <summary>Implemented by licence servers that can name this device; LicenseCache tests for it.</summary>
public interface DeviceIdProvider
{
    Task<string> GetDeviceIdAsync(CancellationToken ct = default);
}
