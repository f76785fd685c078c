/*
 * Appends one formatted line per event to a text file, creating the folder when needed. A
 * semaphore lets one write run at a time within this instance.
 */
using System.IO;
using System.Text;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Best-effort diagnostic log: one line per event under the program's LocalApplicationData folder.
/// Callers must not depend on it; write failures are swallowed.
/// </summary>
public sealed class LocalInternalDiagnosticLog : IInternalDiagnosticLog
{
    private readonly string _logPath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Creates the log at an optional deterministic path, mainly for tests.</summary>
    public LocalInternalDiagnosticLog(string? logPath = null)
    {
        // Without a path, the log goes under the user's LocalApplicationData folder.
        _logPath = logPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PelvaRio",
            "E-Mail Janitor",
            "Logs",
            "diagnostic.log");
    }

    public ValueTask WriteEventAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken cancellationToken = default)
        => WriteLineAsync(category, message, null, context, cancellationToken);

    public ValueTask WriteExceptionAsync(
        string category,
        string message,
        Exception exception,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken cancellationToken = default)
        => WriteLineAsync(category, message, exception, context, cancellationToken);

    private async ValueTask WriteLineAsync(
        string category,
        string message,
        Exception? exception,
        IReadOnlyDictionary<string, string>? context,
        CancellationToken cancellationToken)
    {
        // The line holds a UTC round-trip timestamp, the category in brackets, the message, then "
        // key=value" for each context pair. For exceptions it adds the type name and message,
        // without the stack trace.
        var line = new StringBuilder()
            .Append(DateTimeOffset.UtcNow.ToString("O")).Append(" [").Append(category).Append("] ").Append(message);
        foreach (var pair in context ?? new Dictionary<string, string>())
        {
            line.Append(' ').Append(pair.Key).Append('=').Append(pair.Value);
        }

        if (exception is not null)
        {
            line.Append(" | ").Append(exception.GetType().FullName).Append(": ").Append(exception.Message);
        }

        // The catch covers waiting as well as writing, so a cancelled wait is also swallowed.
        try
        {
            await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // The inner try starts only after the wait succeeds, so Release never runs for a slot
            // that was not taken.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
                await File.AppendAllTextAsync(_logPath, line.Append(Environment.NewLine).ToString(), cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _gate.Release();
            }
        }
        catch (Exception)
        {
            // Best effort: diagnostics never break a job.
        }
    }
}
