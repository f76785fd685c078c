/*
 * Recomputes completed-run totals after an Undo that the server has confirmed. ApplyUndo counts
 * the confirmed candidates per trimmed destination, subtracts those counts from the run's
 * destination totals, lowers Organized by the number of confirmed IDs, and derives Trashed from
 * whatever remains under the Trash destination. Inputs are validated first and the corrected
 * record last, and any mismatch throws instead of returning partial totals. The caller gets back
 * both the corrected run and the per-destination restore counts.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>Immutable result of applying a successful per-message Undo.</summary>
internal sealed record OrganizationRunUndoCorrection(
    OrganizationRunStatistics Run,
    IReadOnlyDictionary<string, int> RestoredBySourceDestination);

internal static class OrganizationRunAccounting
{
    /// <summary>
    /// Reconcile the completed-run totals after every selected
    /// message has been confirmed by the server as restored.
    /// </summary>
    public static OrganizationRunUndoCorrection ApplyUndo(
        OrganizationRunStatistics currentRun,
        IReadOnlyDictionary<Guid, string> sourceDestinationsByCandidate,
        IReadOnlyCollection<Guid> serverConfirmedCandidateIds)
    {
        ArgumentNullException.ThrowIfNull(currentRun);
        ArgumentNullException.ThrowIfNull(sourceDestinationsByCandidate);
        ArgumentNullException.ThrowIfNull(serverConfirmedCandidateIds);
        if (!currentRun.IsConsistent)
            throw new ArgumentException("The current completed-run totals are inconsistent.", nameof(currentRun));

        var confirmed = serverConfirmedCandidateIds.ToHashSet();
        // A duplicate ID makes the set smaller than the input, so duplicates and empty input are
        // both rejected before anything is counted.
        if (confirmed.Count != serverConfirmedCandidateIds.Count || confirmed.Count == 0)
            throw new ArgumentException("Undo accounting requires one or more distinct server-confirmed candidate IDs.", nameof(serverConfirmedCandidateIds));
        if (confirmed.Count > currentRun.Organized)
            throw new InvalidOperationException("Undo cannot restore more messages than remain organized in this run.");

        var restored = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidateId in confirmed)
        {
            if (!sourceDestinationsByCandidate.TryGetValue(candidateId, out var destination) || string.IsNullOrWhiteSpace(destination))
                throw new InvalidOperationException("A server-confirmed Undo message is missing its current completed-run destination.");

            // Destinations are trimmed and keyed case-insensitively, so " Trash" and "trash" are
            // tallied together.
            var normalizedDestination = destination.Trim();
            restored.TryGetValue(normalizedDestination, out var existing);
            restored[normalizedDestination] = checked(existing + 1);
        }

        // Copying into a new case-insensitive dictionary leaves currentRun untouched; if its
        // counts hold keys differing only by case, this constructor throws ArgumentException.
        var expectedDestinationCounts = new Dictionary<string, int>(
            currentRun.DestinationCounts,
            StringComparer.OrdinalIgnoreCase);
        foreach (var (destination, count) in restored)
        {
            // Each restored destination must already exist with at least that many messages;
            // restoring 3 from a destination holding 2 throws.
            if (!expectedDestinationCounts.TryGetValue(destination, out var current) || current < count)
                throw new InvalidOperationException("The completed-run destination totals cannot be reconciled with the server-confirmed Undo receipts.");

            var reduced = current - count;
            // Destinations that drop to zero are removed, so the corrected DestinationCounts holds
            // only nonzero entries.
            if (reduced == 0)
                expectedDestinationCounts.Remove(destination);
            else
                expectedDestinationCounts[destination] = reduced;
        }

        // Trashed is recomputed from the reduced counts; with Trash at 5 and 2 restored from it,
        // Trashed becomes 3. Other fields carry over unchanged through the with expression.
        var corrected = currentRun with
        {
            Organized = currentRun.Organized - confirmed.Count,
            Trashed = GetTrashCount(expectedDestinationCounts),
            DestinationCounts = expectedDestinationCounts
        };
        if (!corrected.IsConsistent)
            throw new InvalidOperationException("The Undo-corrected run totals are not internally consistent.");

        return new OrganizationRunUndoCorrection(
            corrected,
            new Dictionary<string, int>(restored, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Sums the values whose key equals "Trash" ignoring case; with the case-insensitive dictionary
    /// passed here, at most one key matches, and no Trash entry gives 0.
    /// </summary>
    private static int GetTrashCount(IReadOnlyDictionary<string, int> counts) =>
        counts.Where(pair => string.Equals(pair.Key, "Trash", StringComparison.OrdinalIgnoreCase))
            .Aggregate(0, (total, pair) => checked(total + pair.Value));
}
