/*
 * Exception that carries an OAuth failure kind alongside the message and optional inner exception.
 */
namespace EmailJanitor.Abstractions;

public sealed class EmailOAuthException : Exception
{
    public EmailOAuthException(
        EmailOAuthFailureKind failureKind,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        FailureKind = failureKind;
    }

    /// <summary>
    /// Set only by the constructor.
    /// </summary>
    public EmailOAuthFailureKind FailureKind { get; }
}
