/*
 * Records the result of a trash request as counts plus the ids of the candidates that were moved.
 */
namespace EmailJanitor.Abstractions;

public sealed record BasicTrashResult(
    int Requested,
    int Moved,
    int Skipped,
    IReadOnlyList<Guid> MovedCandidateIds,
    BasicCleaningFailureKind? FailureKind = null)
{
    /// <summary>
    /// True only with no failure kind, zero skipped, Moved equal to Requested, and exactly Moved
    /// distinct ids; e.g. 3 moved with one id repeated fails.
    /// </summary>
    public bool Succeeded =>
        FailureKind is null &&
        Requested >= 0 &&
        Moved == Requested &&
        Skipped == 0 &&
        MovedCandidateIds.Count == Moved &&
        MovedCandidateIds.Distinct().Count() == Moved;
}
