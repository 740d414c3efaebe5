namespace Updater;

/// <summary>Referral details for the stored key; Code is the user's referral code.</summary>
public sealed record LicenseDetails(string Code, string? Window, string? Invitee, string? Inviter, string? Invited, string? Earned, string Expiry);
