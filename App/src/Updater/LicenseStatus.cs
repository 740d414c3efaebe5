namespace Updater;

/// <summary>Licence state for the UI; the trial counts free downloads left, not days.</summary>
public sealed class LicenseStatus
{
    private readonly bool configured, licensed;
    private readonly int remaining;
    private readonly string productName, reason;

    public LicenseStatus(bool configured, bool licensed, string plan, DateTime? expiry, int remaining, int limit, string productName, string reason)
    {
        this.configured = configured;
        this.licensed = licensed;
        this.remaining = remaining;
        this.productName = productName;
        this.reason = reason;
    }

    public bool IsConfigured() => configured;
    public bool HasLicense() => licensed;
    /// <summary>Free downloads left.</summary>
    public int GetRemaining() => remaining;
    /// <summary>The device fingerprint.</summary>
    public string GetProductName() => productName;
    /// <summary>Text that explains the state to the user.</summary>
    public string Description() => reason;
}
