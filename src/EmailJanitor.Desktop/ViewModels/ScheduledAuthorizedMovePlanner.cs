using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public static class ScheduledAuthorizedMovePlanner
{
    /// <summary>
    /// Creates move requests only for candidates whose destination came
    /// from exact-sender memory.
    /// </summary>
    public static IReadOnlyList<OrganizationMoveRequest> CreateAuthorizedRequests(
        IEnumerable<OrganizationCandidateViewModel> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Candidates whose destination came from elsewhere are skipped, so this list never moves
        // them; empty input gives an empty list.
        return candidates
            .Where(candidate => candidate.WasSenderMemoryApplied)
            .Select(candidate => candidate.SelectedDestination.CreateMoveRequest(
                candidate.Candidate))
            .ToArray();
    }
}
