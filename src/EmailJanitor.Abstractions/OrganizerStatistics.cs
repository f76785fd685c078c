/*
 * Keeps cumulative organizer totals across completed runs and pairs them with the most recent run
 * in a snapshot. The Empty instances give a zero starting point.
 */
using System;
using System.Collections.Generic;

namespace EmailJanitor.Abstractions;

public sealed record OrganizationLifetimeStatistics(
    long CompletedRuns,
    long Organized,
    long Trashed,
    IReadOnlyDictionary<string, long> DestinationCounts,
    DateTimeOffset? LastCompletedAtUtc)
{
    public static OrganizationLifetimeStatistics Empty { get; } = new(
        0,
        0,
        0,
        new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase),
        null);

    /// <summary>
    /// A set LastCompletedAtUtc or a non-empty DestinationCounts does not by itself count as
    /// activity.
    /// </summary>
    public bool HasActivity => CompletedRuns > 0 || Organized > 0 || Trashed > 0;
}

public sealed record OrganizationStatisticsSnapshot(
    OrganizationLifetimeStatistics Lifetime,
    OrganizationRunStatistics? LastCompletedRun)
{
    public static OrganizationStatisticsSnapshot Empty { get; } = new(OrganizationLifetimeStatistics.Empty, null);
}
