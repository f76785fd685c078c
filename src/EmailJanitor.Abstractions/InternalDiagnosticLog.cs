/*
 * Writes diagnostic events and exceptions under a category and a message. Context and cancellation
 * are optional, so a caller may pass just two or three arguments.
 */
namespace EmailJanitor.Abstractions;

public interface IInternalDiagnosticLog
{
    ValueTask WriteEventAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken cancellationToken = default);

    ValueTask WriteExceptionAsync(
        string category,
        string message,
        Exception exception,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken cancellationToken = default);
}
