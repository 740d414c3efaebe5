namespace Updater;

/// <summary>Whether an action may go ahead; Reason is "" when allowed.</summary>
public sealed record CheckResult(bool Allowed, string Reason);
