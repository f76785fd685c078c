namespace EmailJanitor.Desktop.Services;

/// <summary>
/// One account's Daily review: on or off, its local time, whether Windows may start the closed program,
/// and the local date of the last claimed attempt (at most one attempt per day; missed days are not run).
/// </summary>
public sealed record OrganizationDailyScheduleSettings(
    bool Enabled,
    TimeOnly Time,
    bool AllowWhileClosed,
    DateOnly? LastAttemptLocalDate)
{
    /// <summary>Off, at 9:00 AM.</summary>
    public static OrganizationDailyScheduleSettings Default { get; } = new(false, new TimeOnly(9, 0), false, null);

    /// <summary>True once the local time has reached <see cref="Time"/> on a day with no attempt yet.</summary>
    public bool IsDue(DateTimeOffset now)
    {
        // Uses the clock reading of now as given, so callers must pass local time for "today" and
        // Time to be local.
        var today = DateOnly.FromDateTime(now.DateTime);
        return Enabled
            && (LastAttemptLocalDate is null || LastAttemptLocalDate < today)
            && TimeOnly.FromDateTime(now.DateTime) >= Time;
    }

    /// <summary>
    /// The user's new choice. A schedule turned on, or moved to a time that has already passed today,
    /// starts tomorrow rather than at once.
    /// </summary>
    public OrganizationDailyScheduleSettings WithUserConfiguration(
        bool enabled,
        TimeOnly time,
        bool allowWhileClosed,
        DateTimeOffset now)
    {
        // Example: turned on at 10:00 for 9:00, today is recorded as attempted, so the first run
        // is tomorrow at 9:00. An unchanged time on a schedule that was already on keeps the
        // existing date.
        var startsTomorrow = enabled
            && (!Enabled || time != Time)
            && TimeOnly.FromDateTime(now.DateTime) >= time;
        return new OrganizationDailyScheduleSettings(
            enabled,
            time,
            allowWhileClosed,
            startsTomorrow ? DateOnly.FromDateTime(now.DateTime) : LastAttemptLocalDate);
    }
}
