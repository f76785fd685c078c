/*
 * Converts between a TimeOnly and three 12-hour text fields (hour, two-digit minute, AM/PM) and
 * back again. The cutoff class holds all the logic. The Daily review class forwards each call to
 * it, so both sets of fields parse and format the same way. TryCompose is the only path from
 * fields to a time, and it rejects anything outside hours 1-12, minutes 0-59 and AM/PM. The text
 * overload of Format falls back to the fields as typed.
 */
using System.Globalization;

namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// The current-day cutoff as three 12-hour fields: hour "1"-"12", minute "00"-"59" and "AM"/"PM".
/// 12:00 AM is midnight, which turns current-day protection off.
/// </summary>
public static class CurrentDayCutoffTimeInput
{
    public const string Am = "AM";
    public const string Pm = "PM";

    /// <summary>
    /// Hours 0 and 12 both show as "12". For example, 13:05 gives 13 % 12 = 1, so "1".
    /// </summary>
    public static string GetHourText(TimeOnly time)
        => (time.Hour % 12 == 0 ? 12 : time.Hour % 12).ToString(CultureInfo.InvariantCulture);

    public static string GetMinuteText(TimeOnly time)
        => time.Minute.ToString("00", CultureInfo.InvariantCulture);

    public static string GetMeridiem(TimeOnly time) => time.Hour < 12 ? Am : Pm;

    /// <summary>
    /// Only a trimmed, case-insensitive "AM" becomes PM. Anything else, including null, empty or
    /// unknown text, becomes AM.
    /// </summary>
    public static string ToggleMeridiem(string? meridiem)
        => string.Equals(meridiem?.Trim(), Am, StringComparison.OrdinalIgnoreCase) ? Pm : Am;

    /// <summary>Accepts 1:00 through 12:59 with AM or PM.</summary>
    public static bool TryCompose(string? hourText, string? minuteText, string? meridiem, out TimeOnly time)
    {
        time = default;
        var trimmedMeridiem = meridiem?.Trim() ?? string.Empty;
        var isAm = string.Equals(trimmedMeridiem, Am, StringComparison.OrdinalIgnoreCase);
        if ((!isAm && !string.Equals(trimmedMeridiem, Pm, StringComparison.OrdinalIgnoreCase))
            || !TryParsePart(hourText, out var hour) || hour is < 1 or > 12
            || !TryParsePart(minuteText, out var minute) || minute > 59)
        {
            return false;
        }

        // Examples: "12" AM gives 12 % 12 + 0 = 0 (midnight), "12" PM gives 0 + 12 = 12 (noon),
        // and "5" PM gives 5 + 12 = 17.
        time = new TimeOnly((hour % 12) + (isAm ? 0 : 12), minute);
        return true;
    }

    /// <summary>A time such as "5:00 PM".</summary>
    public static string Format(TimeOnly time)
        => $"{GetHourText(time)}:{GetMinuteText(time)} {GetMeridiem(time)}";

    /// <summary>The fields as one time; fields that do not make a time yet are shown as typed.</summary>
    public static string Format(string? hourText, string? minuteText, string? meridiem)
        => TryCompose(hourText, minuteText, meridiem, out var time)
            ? Format(time)
            : $"{hourText?.Trim()}:{minuteText?.Trim()} {meridiem?.Trim()}".Trim();

    /// <summary>
    /// After trimming, a part must be one or two ASCII digits. Three-digit forms such as "007"
    /// fail, and NumberStyles.None also refuses signs and inner whitespace.
    /// </summary>
    private static bool TryParsePart(string? text, out int value)
    {
        value = 0;
        var trimmed = text?.Trim() ?? string.Empty;
        return trimmed.Length is 1 or 2
            && trimmed.All(char.IsAsciiDigit)
            && int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}

/// <summary>The Daily review time as three 12-hour fields, with the rules of the cutoff fields.</summary>
public static class DailyScheduleTimeInput
{
    public static IReadOnlyList<string> MeridiemOptions { get; } = [CurrentDayCutoffTimeInput.Am, CurrentDayCutoffTimeInput.Pm];

    public static string GetHourText(TimeOnly time) => CurrentDayCutoffTimeInput.GetHourText(time);

    public static string GetMinuteText(TimeOnly time) => CurrentDayCutoffTimeInput.GetMinuteText(time);

    public static string GetMeridiem(TimeOnly time) => CurrentDayCutoffTimeInput.GetMeridiem(time);

    public static string ToggleMeridiem(string? meridiem) => CurrentDayCutoffTimeInput.ToggleMeridiem(meridiem);

    public static bool TryCompose(string? hourText, string? minuteText, string? meridiem, out TimeOnly time)
        => CurrentDayCutoffTimeInput.TryCompose(hourText, minuteText, meridiem, out time);

    public static string Format(string? hourText, string? minuteText, string? meridiem)
        => CurrentDayCutoffTimeInput.Format(hourText, minuteText, meridiem);
}
