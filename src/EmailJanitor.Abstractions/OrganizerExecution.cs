/*
 * Holds the result of an organizer scan and the statistics of one completed run. IsConsistent
 * checks a run's counts against each other and against its per-destination tally, so the totals
 * can be checked before they are used.
 */
using System;
using System.Collections.Generic;

namespace EmailJanitor.Abstractions;

public sealed record OrganizationScanResult(
    IReadOnlyList<OrganizationCandidate> Candidates,
    int Scanned,
    int Protected,
    int JunkProposed,
    int CurrentDayProtected,
    OrganizationInboxRemainderSummary? InboxRemainder = null)
{
    /// <summary>
    /// Reports the same number as JunkProposed.
    /// </summary>
    public int JunkSkipped => JunkProposed;
}

public sealed record OrganizationRunStatistics(
    Guid RunId,
    DateTimeOffset CompletedAtUtc,
    int Selected,
    int Organized,
    int Trashed,
    IReadOnlyDictionary<string, int> DestinationCounts,
    OrganizationInboxRemainderSummary? InboxRemainder,
    int BillsFifoArchived = 0)
{
    public int? InboxRemaining => InboxRemainder?.ServerVisibleRemaining;

    /// <summary>
    /// True only when Organized is between 0 and Selected, Trashed is between 0 and Organized, and
    /// the destinations add up. For example, Selected 10, Organized 8 and Trashed 3 need
    /// destination counts summing to 8, with the Trash entries summing to 3.
    /// </summary>
    public bool IsConsistent =>
        RunId != Guid.Empty
        && Selected >= 0
        && Organized >= 0
        && Organized <= Selected
        && Trashed >= 0
        && Trashed <= Organized
        && BillsFifoArchived >= 0
        && (InboxRemainder is null || InboxRemainder.IsConsistent)
        && SumAndCountTrash();

    private bool SumAndCountTrash()
    {
        long destinationTotal = 0;
        long trashed = 0;
        foreach (var (destination, count) in DestinationCounts)
        {
            // A blank destination name or a negative count fails the whole check.
            if (string.IsNullOrWhiteSpace(destination) || count < 0) return false;
            destinationTotal = checked(destinationTotal + count);
            // Trash is matched after trimming and ignoring case, so " trash " also counts.
            if (string.Equals(destination.Trim(), "Trash", StringComparison.OrdinalIgnoreCase))
            {
                trashed = checked(trashed + count);
            }
        }

        return destinationTotal == Organized && trashed == Trashed;
    }
}
