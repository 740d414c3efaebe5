namespace Updater;

/// <summary>Outcome of a tool update: whether it succeeded and the message to show.</summary>
public sealed record OperationResult(bool Ok, string Detail);
