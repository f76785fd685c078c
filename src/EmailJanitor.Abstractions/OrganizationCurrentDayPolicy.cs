/*
 * Finds when the current mail day began and tests whether a received time falls inside it.
 * GetCurrentDayBoundary converts the moment into the given zone and picks today's or yesterday's
 * cutoff. It then resolves daylight-saving gaps and overlaps and returns an offset-aware instant,
 * which IsCurrentDayMail compares against. A cutoff equal to DisabledDailyCutoff switches the
 * protection off.
 */
namespace EmailJanitor.Abstractions;

/// <summary>
/// Identifies mail from the current mail day, which starts at a daily local cutoff.
/// </summary>
public static class OrganizationCurrentDayPolicy
{
    public static bool IsProtectionEnabled(TimeOnly dailyCutoffLocal) =>
        dailyCutoffLocal != OrganizationScanOptions.DisabledDailyCutoff;

    public static DateTimeOffset GetCurrentDayBoundary(
        DateTimeOffset now,
        TimeOnly dailyCutoffLocal,
        TimeZoneInfo timeZone)
    {
        ArgumentNullException.ThrowIfNull(timeZone);
        var localNow = TimeZoneInfo.ConvertTime(now, timeZone);
        var cutoffToday = localNow.Date + dailyCutoffLocal.ToTimeSpan();
        // With a 06:00 cutoff, a local time of 03:00 gives yesterday at 06:00, and 06:00 exactly
        // gives today at 06:00.
        var candidate = localNow.TimeOfDay >= dailyCutoffLocal.ToTimeSpan()
            ? cutoffToday
            : cutoffToday.AddDays(-1);
        // An Unspecified kind makes the zone calls treat the value as wall-clock time, and lets
        // the final DateTimeOffset take any offset.
        candidate = DateTime.SpecifyKind(candidate, DateTimeKind.Unspecified);

        // If the daily cutoff lands inside a daylight-saving spring-forward gap, resolve
        // it through the first valid local minute.
        for (var guard = 0; guard < 180 && timeZone.IsInvalidTime(candidate); guard++)
            candidate = candidate.AddMinutes(1);
        // The check is reached only after up to 180 one-minute steps failed to leave the gap.
        if (timeZone.IsInvalidTime(candidate))
            throw new InvalidOperationException("The Daily cutoff could not be resolved in the local time zone.");

        // In a fall-back overlap the larger offset is the earlier instant. With offsets of -4h and
        // -5h, a 01:30 boundary becomes 05:30 UTC rather than 06:30 UTC.
        var offset = timeZone.IsAmbiguousTime(candidate)
            ? timeZone.GetAmbiguousTimeOffsets(candidate).Max()
            : timeZone.GetUtcOffset(candidate);
        return new DateTimeOffset(candidate, offset);
    }

    public static bool IsCurrentDayMail(
        DateTimeOffset? receivedAt,
        DateTimeOffset now,
        TimeOnly dailyCutoffLocal,
        TimeZoneInfo timeZone)
    {
        // Returns early for a missing time or a disabled cutoff, so timeZone is not checked on
        // this path.
        if (!receivedAt.HasValue || !IsProtectionEnabled(dailyCutoffLocal)) return false;
        var boundary = GetCurrentDayBoundary(now, dailyCutoffLocal, timeZone);
        return receivedAt.Value >= boundary;
    }
}
