using System;

namespace OpenTrack.Formatting;

/// <summary>
/// The account has an IANA time zone (`America/Argentina/Buenos_Aires`). <see cref="Find"/>
/// resolves it and falls back to the local zone when the id is missing or unknown.
/// </summary>
public static class TimeZones
{
    /// <summary>
    /// Only not-found and invalid-zone errors fall back to the local zone; any other exception
    /// reaches the caller.
    /// </summary>
    public static TimeZoneInfo Find(string? id)
    {
        if (string.IsNullOrEmpty(id))
            return TimeZoneInfo.Local;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (TimeZoneNotFoundException)
        {
            return TimeZoneInfo.Local;
        }
        catch (InvalidTimeZoneException)
        {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// Converts before taking the date, so 02:00 UTC in a zone at UTC-3 gives the previous day.
    /// </summary>
    public static DateOnly LocalDate(DateTimeOffset instant, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, zone).DateTime);

    /// <summary>Time: `09:00`, or `4:15 PM` when <paramref name="h12"/> is set.</summary>
    public static string ClockTime(DateTimeOffset instant, TimeZoneInfo zone, bool h12)
    {
        var local = TimeZoneInfo.ConvertTime(instant, zone);
        if (!h12)
            return $"{local.Hour:00}:{local.Minute:00}";

        // Maps hour 0 to 12 AM and 12 to 12 PM, so 16:15 becomes 4:15 PM.
        var hour = local.Hour % 12 == 0 ? 12 : local.Hour % 12;
        return $"{hour}:{local.Minute:00} {(local.Hour < 12 ? "AM" : "PM")}";
    }
}
