using System;
using System.Globalization;

namespace OpenTrack.Formatting;

/// <summary>
/// Human time strings for entry lists, reports and the tray tooltip. The data lives as
/// integer seconds; this is pure presentation. Negative values keep their sign.
/// </summary>
public static class DurationFormatting
{
    /// <summary>
    /// Null or any unrecognised value falls back to Full rather than failing.
    /// </summary>
    public static DurationFormat Parse(string? value) => value switch
    {
        "compact" => DurationFormat.Compact,
        "decimal" => DurationFormat.Decimal,
        _ => DurationFormat.Full,
    };

    /// <summary>Durations: `00:45:32`, `0:45`, decimal hours `0.75`.</summary>
    public static string Format(long totalSeconds, DurationFormat format = DurationFormat.Full)
    {
        var sign = totalSeconds < 0 ? "-" : "";
        var (h, m, s) = Split(totalSeconds);
        switch (format)
        {
            case DurationFormat.Compact:
                // Compact drops the seconds by truncation and leaves hours unpadded: 2759 s (45
                // min 59 s) gives `0:45`.
                return $"{sign}{h}:{m:00}";
            case DurationFormat.Decimal:
                // Rounds half up on the absolute value to two places: 2700 s gives `0.75` and 1818
                // s (0.505 h) gives `0.51`. The 1e-9 keeps a half that floating point lands just
                // below from rounding down.
                var hours = Math.Floor(Math.Abs(totalSeconds) / 3600.0 * 100 + 0.5 + 1e-9) / 100;
                return sign + hours.ToString("0.00", CultureInfo.InvariantCulture);
            default:
                return $"{sign}{h:00}:{m:00}:{s:00}";
        }
    }

    /// <summary>Live elapsed time for the dashboard and the tray icon: `0:12:05`.</summary>
    public static string Clock(long totalSeconds)
    {
        // Negative input is clamped, so a negative elapsed value shows `0:00:00` rather than a
        // signed clock.
        var (h, m, s) = Split(Math.Max(0, totalSeconds));
        return $"{h}:{m:00}:{s:00}";
    }

    /// <summary>
    /// Works on the absolute value; callers prepend the sign themselves.
    /// </summary>
    private static (long H, long M, long S) Split(long totalSeconds)
    {
        var seconds = Math.Abs(totalSeconds);
        return (seconds / 3600, seconds % 3600 / 60, seconds % 60);
    }
}
