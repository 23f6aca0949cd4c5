/*
 * Tests the totals helpers on hand-built TimeEntry records: which entries make up the week,
 * today's and the week's seconds in a given zone, amounts summed per currency, the deduplicated
 * recent list, and the required-fields message.
 */
using OpenTrack.Api;
using OpenTrack.Formatting;
using OpenTrack.Store;

// L.Culture is process-wide: the tests that change it must not overlap the others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenTrack.Tests;

public class TotalsTests
{
    /// <summary>
    /// Noon UTC is 09:00 in Buenos Aires.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-12-10T12:00:00Z");
    static readonly TimeZoneInfo BuenosAires = TimeZones.Find("America/Argentina/Buenos_Aires");

    /// <summary>
    /// A null seconds value makes a running entry with no end. Passing cents marks the entry
    /// billable, and no project gives a null ProjectRef.
    /// </summary>
    internal static TimeEntry Entry(string id, DateTimeOffset start, long? seconds, string description = "",
        string? project = null, long? cents = null, string? currency = null) =>
        new(id, description, start, seconds is { } s ? start.AddSeconds(s) : null, seconds, cents is not null,
            project is null ? null! : new ProjectRef(project, project, "#FF0000", null), null, [], false, currency, cents);

    [Fact]
    public void WeekAndTodayCountTheRunningEntryOnceInTheViewersZone()
    {
        // Ten hours before noon UTC is 02:00 UTC, which is 23:00 the previous day in Buenos Aires,
        // so entry a counts toward the week but not today.
        var lateYesterdayThere = Entry("a", Now.AddHours(-10), 600);
        var thisMorning = Entry("b", Now.AddHours(-1), 300);
        var staleTwin = Entry("c", Now.AddMinutes(-30), 60);
        var running = Entry("c", Now.AddMinutes(-30), null);

        // The running entry takes the place of the stored entry with the same id c and is placed
        // last. Its 30 minutes so far count as 1800 s.
        var week = Totals.WeekEntries([lateYesterdayThere, thisMorning, staleTwin], running);

        Assert.Equal(["a", "b", "c"], week.Select(e => e.Id));
        Assert.Same(running, week[^1]);
        // Today is 300 + 1800 = 2100 s, and the week adds entry a's 600 s.
        Assert.Equal(300 + 1800, Totals.TodaySeconds(week, Now, BuenosAires));
        Assert.Equal(600 + 300 + 1800, Totals.WeekSeconds(week, Now));
    }

    [Fact]
    public void AmountsAddUpPerCurrencySkippingRunningAndZeroOnes()
    {
        // Entry 3 has no currency and falls under the ARS passed in. The zero GBP entry and the
        // running USD 700 are skipped, USD adds up to 1000 + 50 = 1050, and the result is sorted
        // by currency code.
        var amounts = Totals.Amounts([
            Entry("1", Now, 60, cents: 1000, currency: "USD"),
            Entry("2", Now, 60, cents: 500, currency: "EUR"),
            Entry("3", Now, 60, cents: 200),
            Entry("4", Now, 60, cents: 0, currency: "GBP"),
            Entry("5", Now, null, cents: 700, currency: "USD"),
            Entry("6", Now, 60, cents: 50, currency: "USD"),
        ], "ARS");

        Assert.Equal([("ARS", 200L), ("EUR", 500L), ("USD", 1050L)], amounts);
    }

    [Fact]
    public void RecentEntriesAreNewestFirstWithDuplicatesCollapsed()
    {
        var older = Entry("1", Now.AddHours(-5), 60, "Design", "p");
        var newer = Entry("2", Now.AddHours(-2), 60, "Design", "p");
        var other = Entry("3", Now.AddHours(-3), 60, "Design", "q");
        var running = Entry("4", Now.AddHours(-1), null, "Live");

        // Entries 1 and 2 share a description and project, so only the newer entry 2 stays. Entry
        // 3 differs by project, and the running entry 4 is left out. The list is newest first, and
        // limit caps its length.
        Assert.Equal(["2", "3"], Totals.RecentEntries([older, newer, other, running]).Select(e => e.Id));
        Assert.Single(Totals.RecentEntries([older, newer, other], limit: 1));
    }

    [Fact]
    public void MissingRequiredFieldsNeverAsksForATaskTheProjectCannotHave()
    {
        var all = new TrackingRules(new RequiredFields(true, true, false, true), false, null, true);

        // Missing names are joined alphabetically with commas, and a whitespace-only description
        // counts as missing. Changing only the last argument from true to false drops "task". Null
        // rules give an empty string.
        Assert.Equal("description, project", Totals.MissingRequiredFields(all, " ", false, false, false));
        Assert.Equal("task", Totals.MissingRequiredFields(all, "Write", true, false, true));
        Assert.Equal("", Totals.MissingRequiredFields(all, "Write", true, false, false));
        Assert.Equal("", Totals.MissingRequiredFields(null, "", false, false, true));
    }
}
