namespace Updater;

/// <summary>Outcome of checking a licence token: valid or not, with its plan, expiry and message.</summary>
public sealed class ActivationResult
{
    private readonly bool valid;
    private readonly string message, plan;
    private readonly DateTime? expiry;

    private ActivationResult(bool valid, string message, string plan, DateTime? expiry)
    {
        this.valid = valid;
        this.message = message;
        this.plan = plan;
        this.expiry = expiry;
    }

    /// <summary>The licence id is not kept; every caller passes "".</summary>
    public static ActivationResult Failure(string message, string plan, DateTime? expiry, string licenseId) => new(false, message, plan, expiry);

    public static ActivationResult Success(string plan, DateTime expiry) => new(true, "", plan, expiry);

    public bool IsValid() => valid;
    public string GetMessage() => message;
    /// <summary>Plan name from the token, the status key for MapStatusMessage.</summary>
    public string GetPlan() => plan;
    /// <summary>Set whenever the result is valid.</summary>
    public DateTime? GetExpiry() => expiry;
}
