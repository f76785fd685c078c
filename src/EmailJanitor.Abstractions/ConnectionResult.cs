/*
 * Pairs a success flag with an optional failure kind; the factories keep them consistent, with no
 * kind on success.
 */
namespace EmailJanitor.Abstractions;

public sealed record ConnectionResult(bool Succeeded, ConnectionFailureKind? FailureKind)
{
    public static ConnectionResult Success() => new(true, null);

    public static ConnectionResult Failure(ConnectionFailureKind kind) => new(false, kind);
}
