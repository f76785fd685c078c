/*
 * Domain exception whose message is the failure kind's name, optionally wrapping a cause.
 * FailureKind exposes the same value so callers can branch on it.
 */
namespace EmailJanitor.Abstractions;

/// <summary>Bounded domain error whose message is its failure kind.</summary>
public sealed class OrganizationException : Exception
{
    public OrganizationException(OrganizationFailureKind failureKind)
        : base(failureKind.ToString()) => FailureKind = failureKind;

    public OrganizationException(
        OrganizationFailureKind failureKind,
        Exception innerException)
        : base(failureKind.ToString(), innerException) => FailureKind = failureKind;

    public OrganizationFailureKind FailureKind { get; }
}
