/*
 * Checks the formatting helpers against fixed inputs: durations in the three named formats and as
 * a running clock, money with currency symbols and digit grouping, and IANA time-zone lookup with
 * local clock times and dates.
 */
using OpenTrack.Formatting;

namespace OpenTrack.Tests;

public class FormattingTests
{
    [Fact]
    public void DurationsReadInEachFormatAndKeepTheirSign()
    {
        // 5532 s is 1 h 32 min 12 s. The full form pads every part, compact drops the seconds, and
        // decimal gives 5532 / 3600 = 1.5367 hours, shown as 1.54.
        Assert.Equal("01:32:12", DurationFormatting.Format(5532, DurationFormatting.Parse("full")));
        Assert.Equal("1:32", DurationFormatting.Format(5532, DurationFormatting.Parse("compact")));
        Assert.Equal("1.54", DurationFormatting.Format(5532, DurationFormatting.Parse("decimal")));
        // With no format argument the full form is expected. A negative span keeps its minus sign:
        // −90 s is −00:01:30, and −0.025 hours in decimal is expected as −0.03.
        Assert.Equal("-00:01:30", DurationFormatting.Format(-90));
        Assert.Equal("-0.03", DurationFormatting.Format(-90, DurationFormat.Decimal));
        // Clock does not wrap at a day: 93605 s is 26 h 0 min 5 s. A negative value shows as zero.
        Assert.Equal("26:00:05", DurationFormatting.Clock(93605));
        Assert.Equal("0:00:00", DurationFormatting.Clock(-5));
    }

    [Fact]
    public void MoneyUsesTheCurrencySymbolAndTheNumberFormat()
    {
        // Amounts are in cents, so 123450 is 1234.50. A null number format is expected to give dot
        // grouping with a comma decimal, and an unknown currency such as XYZ is expected to show
        // its own code.
        Assert.Equal("$ 1.234,50", MoneyFormatting.Format(123450, "ARS", MoneyFormatting.ParseNumberFormat(null)));
        Assert.Equal("US$ 1,234,567.89", MoneyFormatting.Format(123456789, "USD", MoneyFormatting.ParseNumberFormat("comma_dot")));
        Assert.Equal("€ 1 234,50", MoneyFormatting.Format(123450, "EUR", MoneyFormatting.ParseNumberFormat("space_comma")));
        Assert.Equal("XYZ 0,05", MoneyFormatting.Format(5, "XYZ"));
        // Number takes whole units as a double, not cents.
        Assert.Equal("-12,50", MoneyFormatting.Number(-12.5, NumberFormat.DotComma));
    }

    [Fact]
    public void TimeZonesResolveIanaIdsAndFallBackToTheLocalZone()
    {
        // The zone has a base offset of −3 h. An unknown id and a null id both give back the very
        // TimeZoneInfo.Local instance.
        var zone = TimeZones.Find("America/Argentina/Buenos_Aires");
        Assert.Equal(TimeSpan.FromHours(-3), zone.BaseUtcOffset);
        Assert.Same(TimeZoneInfo.Local, TimeZones.Find("Nowhere/Atlantis"));
        Assert.Same(TimeZoneInfo.Local, TimeZones.Find(null));

        // 19:15 UTC minus 3 h is 16:15. Eight hours later it is 03:15 UTC, which is 00:15 local
        // and reads 12:15 AM in 12-hour form.
        var instant = DateTimeOffset.Parse("2026-12-10T19:15:00Z");
        Assert.Equal("16:15", TimeZones.ClockTime(instant, zone, h12: false));
        Assert.Equal("4:15 PM", TimeZones.ClockTime(instant, zone, h12: true));
        Assert.Equal("12:15 AM", TimeZones.ClockTime(instant.AddHours(8), zone, h12: true));
        // 02:00 UTC on the 10th is 23:00 on the 9th at −3 h, so the local date is the 9th.
        Assert.Equal(new DateOnly(2026, 12, 9), TimeZones.LocalDate(DateTimeOffset.Parse("2026-12-10T02:00:00Z"), zone));
    }
}
