/*
 * Immutable snapshot of a batch move's progress that derives clamped processed and verified counts
 * and the work left from the raw counters.
 */
namespace EmailJanitor.Abstractions
{
    public sealed record OrganizationMoveProgress(
        int Moved,
        int Total,
        int FailedOrSkipped,
        int CurrentItem,
        OrganizationMoveProgressState State,
        string Stage,
        string? CurrentSender = null,
        string? CurrentSubject = null,
        string? CurrentDestination = null,
        int Processed = -1,
        int Verified = -1)
    {
        /// <summary>
        /// A negative Processed (the default -1) falls back to Moved, and the result is capped at
        /// Total. For example, Total 10, Moved 4 and FailedOrSkipped 2 give Remaining 4.
        /// </summary>
        public int EffectiveProcessed => Processed < 0 ? Math.Min(Moved, Total) : Math.Min(Processed, Total);

        public int EffectiveVerified => Verified < 0 ? Math.Min(Moved, Total) : Math.Min(Verified, Total);

        public int Remaining => Math.Max(0, Total - EffectiveProcessed - FailedOrSkipped);

        public int VerificationRemaining => Math.Max(0, Total - EffectiveVerified - FailedOrSkipped);
    }
}
