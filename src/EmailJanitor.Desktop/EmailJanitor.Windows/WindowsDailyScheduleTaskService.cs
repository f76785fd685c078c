/*
 * Runs schtasks.exe as a hidden child process to create, query or delete one daily task per
 * account. The task starts this program's executable at the configured time. ConfigureAsync either
 * replaces the task or hands off to RemoveAsync. Each call waits for the process to exit and
 * treats a non-zero exit code as failure, except for the query, where it means the task is absent.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EmailJanitor.Desktop.Services;

namespace EmailJanitor.Windows;

/// <summary>
/// One daily Windows Task Scheduler task per account (through schtasks.exe) that starts the program at the
/// Daily review time, so the review runs while the program is closed. The task name holds no e-mail address.
/// </summary>
public sealed class WindowsDailyScheduleTaskService : IWindowsDailyScheduleTaskService
{
    /// <summary>
    /// Read when the service is constructed, so an unknown process path fails at construction
    /// instead of at the first configuration.
    /// </summary>
    private readonly string _programPath = Environment.ProcessPath
        ?? throw new InvalidOperationException("The program's path is unknown.");

    public async Task ConfigureAsync(
        string accountId,
        TimeOnly time,
        bool enabled,
        bool allowWhileClosed,
        CancellationToken cancellationToken)
    {
        // A disabled review, or one not allowed while the program is closed, needs no Windows
        // task, so any existing task is removed.
        if (!enabled || !allowWhileClosed)
        {
            await RemoveAsync(accountId, cancellationToken).ConfigureAwait(false);
            return;
        }

        // /F overwrites a task of the same name, so changing the time needs no delete first. The
        // time is written in 24-hour invariant form, for example 07:30. The quoted path survives
        // spaces in the folder name.
        var exitCode = await RunSchtasksAsync(
            ["/Create", "/F", "/SC", "DAILY", "/ST", time.ToString("HH:mm", CultureInfo.InvariantCulture),
             "/TN", CreateTaskName(accountId), "/TR", $"\"{_programPath}\""],
            cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Windows Task Scheduler could not create the Daily review task (exit code {exitCode}).");
        }
    }

    public async Task RemoveAsync(string accountId, CancellationToken cancellationToken)
    {
        var taskName = CreateTaskName(accountId);
        // A failed query is taken as "no task", so removal only attempts the delete when the task
        // was found.
        if (await RunSchtasksAsync(["/Query", "/TN", taskName], cancellationToken).ConfigureAwait(false) != 0)
        {
            return;
        }

        var exitCode = await RunSchtasksAsync(["/Delete", "/F", "/TN", taskName], cancellationToken).ConfigureAwait(false);
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Windows Task Scheduler could not remove the Daily review task (exit code {exitCode}).");
        }
    }

    private static string CreateTaskName(string accountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // The id is trimmed and upper-cased before hashing, so one account always maps to one
        // name. Sixteen hex characters of the digest are kept.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accountId.Trim().ToUpperInvariant())));
        return $"E-Mail Janitor Daily review {hash[..16]}";
    }

    private static async Task<int> RunSchtasksAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("schtasks.exe")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList passes each argument separately, so no manual quoting is needed.
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Windows Task Scheduler could not be started.");
        // Both pipes are drained while the process runs, so a full output buffer cannot stall its
        // exit. The text itself is not used.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        await Task.WhenAll(output, error).ConfigureAwait(false);
        return process.ExitCode;
    }
}
