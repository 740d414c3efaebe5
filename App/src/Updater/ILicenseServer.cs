namespace Updater;

/// <summary>The licence server: takes one form of fields per request and knows the purchase pages.</summary>
public interface ILicenseServer
{
    Task<ServerResponse> SendAsync(Dictionary<string, string> payload, CancellationToken ct = default);
    string? PaymentUrl { get; }
    string? DeveloperPaymentUrl { get; }
    string? ReferralTermsUrl { get; }
    /// <summary>Invitation link for a referral code.</summary>
    string? ReferralLink(string code);
}
