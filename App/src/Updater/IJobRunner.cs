namespace Updater;

/// <summary>
/// Runs a program with its arguments and hands each line it prints to onLine.
/// </summary>
public interface IJobRunner
{
    Task<CommandResult> RunScript(string fileName, IEnumerable<string> arguments, Action<string>? onLine, CancellationToken ct);
}

/// <summary>
/// What a run ended with: its exit code, everything it printed, and whether it was cancelled.
/// </summary>
public sealed class CommandResult(int exitCode, string output, bool cancelled)
{
    public string Output { get; } = output;
    public int GetExitCode() => exitCode;
    public bool IsCancelled() => cancelled;
    public bool IsSuccess() => !cancelled && exitCode == 0;
}
