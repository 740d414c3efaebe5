namespace Updater;

/// <summary>Service notice: whether to show the banner, and its text.</summary>
public sealed record UpdatePolicy(bool HasBanner, string Text);
