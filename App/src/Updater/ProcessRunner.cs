/*
 * Runs an external program with standard output and standard error merged into one text buffer,
 * passing each line to the callback as it arrives, and returns the exit code, the collected text
 * and whether the run was cancelled. A token cancelled before start returns a cancelled result
 * without launching anything, while cancellation during the wait kills the process tree and
 * returns the output gathered so far.
 */
using System.Diagnostics;
using System.Text;

namespace Updater;

/// <summary>
/// Runs a process with its output and errors read line by line; cancellation kills the whole
/// process tree. A program that cannot be started gives exit code -1 with the reason as output.
/// </summary>
public sealed class ProcessRunner : IJobRunner
{
    public async Task<CommandResult> RunScript(string fileName, IEnumerable<string> arguments, Action<string>? onLine, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        var output = new StringBuilder();
        void OnData(object sender, DataReceivedEventArgs e)
        {
            // A null Data marks the end of that stream, so nothing is appended for it.
            if (e.Data is null) return;
            // Output and error events can arrive on different threads, so appends to the shared
            // buffer are locked.
            lock (output) output.Append(e.Data).Append('\n');
            onLine?.Invoke(e.Data);
        }
        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += OnData;
        process.ErrorDataReceived += OnData;
        try
        {
            ct.ThrowIfCancellationRequested();
            process.Start();
        }
        catch (OperationCanceledException) { return new CommandResult(-1, "", true); }
        catch (Exception ex) { return new CommandResult(-1, ex.Message, false); }
        // Asynchronous reading may begin only once Start has succeeded.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            return new CommandResult(-1, output.ToString(), true);
        }
        // The blocking WaitForExit also waits for both redirected streams to reach their end, so
        // no line is added after the result is built.
        process.WaitForExit();
        lock (output) return new CommandResult(process.ExitCode, output.ToString(), false);
    }
}
