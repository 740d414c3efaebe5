/*
 * Downloads an installer over HTTP into a work directory, unpacks it to find one or two installer
 * packages, and runs them together in a single shell-executed process. All paths come from the
 * work root given to the constructor, so the steps of one instance share the same files. Calls
 * must run in order: DownloadAsync first, because PrepareInstallersAsync copies and runs the
 * downloaded file. Its list then goes to RunMsiInstallersAsync, whose exit code IsSuccessExitCode
 * judges. CleanupTempFiles removes what those steps leave behind. IsInstalledAsync is separate: it
 * runs a script through the job runner and reads a marker line from the output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Text;
using Updater;

namespace App.Search;

/// <summary>
/// iTunes インストーラの取得と、Apple Mobile Device の MSI の展開・インストールを担当する。
/// </summary>
public sealed class ITunesInstaller
{
    /// <summary>
    /// 最新の iTunes インストーラを公開している Apple 公式 URL。
    /// </summary>
    public const string ITunesDownloadUrl = "https://www.apple.com/itunes/download/win64";

    public const string ITunesSetupFileName = "iTunes64Setup.exe";

    public const string MobileDeviceSupportFileName = "AppleMobileDeviceSupport64.msi";

    public const string ApplicationSupportFileName = "AppleApplicationSupport64.msi";

    private readonly HttpClient _httpClient;

    private readonly IJobRunner _jobRunner;

    private readonly string _workRoot;

    /// <summary>
    /// Only stores its arguments; nothing is created on disk until DownloadAsync or
    /// PrepareInstallersAsync runs.
    /// </summary>
    public ITunesInstaller(HttpClient httpClient, IJobRunner jobRunner, string workRoot)
    {
        _httpClient = httpClient;
        _jobRunner = jobRunner;
        _workRoot = workRoot;
    }

    /// <summary>
    /// ダウンロードした iTunes インストーラの最終保存先。
    /// </summary>
    private string InstallerPath => Path.Combine(_workRoot, StringTable.DH());

    /// <summary>
    /// インストーラの一時展開先。
    /// </summary>
    private string ExtractDirectory => Path.Combine(_workRoot, StringTable.Dh());

    /// <summary>
    /// メモリ展開ではなくディスク書き込みでダウンロードを進める。
    /// </summary>
    public async Task DownloadAsync(Action<long, long>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_workRoot);

        // The body goes to a sibling temp file and is moved into place only after the read loop
        // and length check pass, so this method never leaves a partially written file at
        // InstallerPath; a failed download leaves the temp file for CleanupTempFiles.
        string tempPath = InstallerPath + StringTable.Dj();
        using HttpResponseMessage response = await _httpClient.GetAsync(StringTable.StringResource763(), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        // A missing Content-Length gives 0, so progress reports 0 as the total and the length
        // check below is skipped.
        long totalBytes = response.Content.Headers.ContentLength ?? 0;
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using (FileStream target = File.Create(tempPath))
        {
            // Each read fills at most 262,144 bytes.
            byte[] buffer = new byte[256 * 1024];
            long downloaded = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (read <= 0)
                {
                    break;
                }

                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                downloaded += read;
                // Reports the running total, for example 262,144 after a first full chunk and
                // 362,144 after a further 100,000 bytes.
                progress?.Invoke(downloaded, totalBytes);
            }

            // If the header promised 1,000,000 bytes but the stream ended at 900,000, this throws;
            // the temp file is closed by the using block and never moved.
            if (totalBytes > 0 && downloaded != totalBytes)
            {
                throw new IOException($"{StringTable.StringResource764()}{downloaded}{StringTable.StringResource765()}{totalBytes}{StringTable.StringResource766()}");
            }
        }

        File.Move(tempPath, InstallerPath, overwrite: true);
    }

    public async Task<bool> IsInstalledAsync(CancellationToken cancellationToken)
    {
        // The script gets the installer path after a character substitution, and its output is
        // scanned for a marker line.
        CommandResult result = await _jobRunner.RunScript(StringTable.StringResource778(), [StringTable.StringResource779(), StringTable.StringResource780(), StringTable.StringResource781(), StringTable.StringResource782() + InstallerPath.Replace(StringTable.StringResource783(), StringTable.StringResource784()) + StringTable.StringResource785()], null, cancellationToken);
        // Only the first trimmed line that starts with the marker counts; later matches are
        // ignored.
        string? line = result.Output.Split('\n', StringSplitOptions.None).Select(u => u.Trim()).FirstOrDefault(u => u.StartsWith(StringTable.StringResource760(), StringComparison.Ordinal));
        // With no marker line the result is false, not an error.
        return line is not null && line.Contains(StringTable.StringResource786(), StringComparison.OrdinalIgnoreCase);
    }

    public async Task<List<string>> PrepareInstallersAsync(CancellationToken cancellationToken)
    {
        // Clearing earlier output keeps the recursive search below from picking up files left by a
        // previous run.
        if (Directory.Exists(ExtractDirectory))
        {
            Directory.Delete(ExtractDirectory, recursive: true);
        }

        Directory.CreateDirectory(ExtractDirectory);
        // A copy runs inside the extraction directory so its output lands there, leaving the
        // original at InstallerPath for the fallback.
        string copiedInstaller = Path.Combine(ExtractDirectory, StringTable.DH());
        File.Copy(InstallerPath, copiedInstaller, overwrite: true);
        await ITunesInstaller.RunProcessWithTimeoutAsync(copiedInstaller, StringTable.StringResource767(), ExtractDirectory, cancellationToken);

        List<string>? installers = ITunesInstaller.FindInstallerFiles(ExtractDirectory);
        if (installers is not null)
        {
            return installers;
        }

        // Fallback path: the original installer is run again with arguments built around a
        // separate directory, which is cleared first for the same reason as above.
        string adminDirectory = Path.Combine(_workRoot, StringTable.DJ());
        if (Directory.Exists(adminDirectory))
        {
            Directory.Delete(adminDirectory, recursive: true);
        }

        await ITunesInstaller.RunProcessWithTimeoutAsync(InstallerPath, StringTable.StringResource768() + adminDirectory + StringTable.StringResource769(), _workRoot, cancellationToken);

        List<string>? adminInstallers = ITunesInstaller.FindInstallerFiles(adminDirectory);
        // Throws only when neither the first extraction nor the fallback produced a match.
        return adminInstallers ?? throw new InvalidOperationException(StringTable.StringResource770());
    }

    public static List<string>? FindInstallerFiles(string root)
    {
        // Extraction output layout is not stable across iTunes builds, so discovery is recursive by design.
        if (!Directory.Exists(root))
        {
            return null;
        }

        // The primary package is required; the first match in file-system enumeration order is
        // taken, which is not sorted.
        string? primary = Directory.EnumerateFiles(root, StringTable.DI(), SearchOption.AllDirectories).FirstOrDefault();
        if (primary is null)
        {
            return null;
        }

        // When present, the secondary package is listed before the primary, so the returned list
        // is ordered secondary then primary.
        List<string> result = [];
        string? secondary = Directory.EnumerateFiles(root, StringTable.Di(), SearchOption.AllDirectories).FirstOrDefault();
        if (secondary is not null)
        {
            result.Add(secondary);
        }

        result.Add(primary);
        return result;
    }

    public async Task<int> RunMsiInstallersAsync(IReadOnlyList<string> installerPaths, CancellationToken cancellationToken)
    {
        // Each path is wrapped in a prefix and suffix and all are joined into one argument string,
        // so every package goes to one process.
        string arguments = string.Join(StringTable.StringResource771(), installerPaths.Select(u => StringTable.StringResource761() + u + StringTable.StringResource762()));
        ProcessStartInfo startInfo = new(StringTable.StringResource772(), StringTable.StringResource773() + arguments + StringTable.aq())
        {
            UseShellExecute = true,
            Verb = StringTable.StringResource774(),
            WindowStyle = ProcessWindowStyle.Hidden
        };

        using Process process = Process.Start(startInfo) ?? throw new InvalidOperationException(StringTable.StringResource775());
        // Cancelling this wait stops waiting but does not terminate the started process.
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    public static bool IsSuccessExitCode(int exitCode)
    {
        // Besides 0, Windows Installer uses 1641 (restart started) and 3010 (restart required) for
        // installs that succeeded.
        return exitCode is 0 or 1641 or 3010;
    }

    private static async Task RunProcessWithTimeoutAsync(string fileName, string arguments, string workingDirectory, CancellationToken cancellationToken)
    {
        using Process process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = workingDirectory,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException(StringTable.StringResource776());

        using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The three-minute limit runs alongside the caller's token, and whichever fires first
        // cancels the wait.
        timeoutSource.CancelAfter(TimeSpan.FromMinutes(3));

        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing the whole tree also stops child processes the installer started.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best-effort cleanup only.
            }
            // キャンセル要求時は元の OperationCanceledException を維持し、タイムアウト時のみ TimeoutException へ変換する。
            if (cancellationToken.IsCancellationRequested)
            {
                throw;
            }

            throw new TimeoutException(StringTable.StringResource777());
        }
    }

    /// <summary>
    /// 失敗した展開やダウンロードの残骸は後続実行にノイズを残すため、関連アーティファクトを明示的に片付ける。
    /// </summary>
    public void CleanupTempFiles()
    {
        // These are the two directories PrepareInstallersAsync may create; each delete is guarded
        // on its own so one failure does not stop the rest.
        foreach (string directory in new[] { ExtractDirectory, Path.Combine(_workRoot, StringTable.DJ()) })
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, recursive: true);
                }
            }
            catch
            {
                // Cleanup should not mask the original pipeline failure.
            }
        }

        try
        {
            // File.Delete does not throw for a missing file, so the catch only absorbs errors such
            // as a locked file.
            File.Delete(InstallerPath);
        }
        catch
        {
            // Ignore partial cleanup failures.
        }

        try
        {
            // Removes a temp download left by a failed or cancelled DownloadAsync.
            File.Delete(InstallerPath + StringTable.Dj());
        }
        catch
        {
            // Ignore partial cleanup failures.
        }
    }
}
