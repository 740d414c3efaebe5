namespace Updater;

/// <summary>Outcome of an activation check: whether it is active and the accompanying code.</summary>
public sealed record OperationResult(bool IsActive, string Code);
