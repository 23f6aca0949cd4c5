using OpenTrack.Api;
using OpenTrack.Formatting;

namespace OpenTrack.Store;

/// <summary>Pure calculations: week entries, today/week totals, amounts, recent entries and required fields.</summary>
public static class Totals
{
    /// <summary>
    /// The given entries with the running entry, if any, replacing the one with the same id and added at the end.
    /// </summary>
    public static List<TimeEntry> WeekEntries(IEnumerable<TimeEntry> entries, TimeEntry? running)
    {
        // The running entry may also appear in the fetched list. Dropping that copy keeps it from
        // being counted twice.
        var week = entries.Where(e => e.Id != running?.Id).ToList();
        if (running is not null)
        {
            week.Add(running);
        }
        return week;
    }

    /// <summary>Seconds logged today: <paramref name="zone"/>'s calendar day.</summary>
    public static long TodaySeconds(IEnumerable<TimeEntry> week, DateTimeOffset now, TimeZoneInfo zone)
    {
        var today = TimeZones.LocalDate(now, zone);
        // An entry counts toward the local day it started on. An entry from 23:00 to 01:00 adds
        // all two hours to yesterday.
        return week.Where(e => TimeZones.LocalDate(e.StartAt, zone) == today).Sum(e => e.SecondsAt(now));
    }

    /// <summary>Seconds over all given entries, running ones counted up to <paramref name="now"/>.</summary>
    public static long WeekSeconds(IEnumerable<TimeEntry> week, DateTimeOffset now) => week.Sum(e => e.SecondsAt(now));

    /// <summary>Non-zero amounts per currency, sorted by currency code; <paramref name="fallbackCurrency"/> applies to entries without their own.</summary>
    public static IReadOnlyList<(string Currency, long AmountCents)> Amounts(IEnumerable<TimeEntry> entries, string fallbackCurrency)
    {
        // Ordinal order puts "EUR" before "USD", independent of culture.
        var totals = new SortedDictionary<string, long>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Running entries, entries without an amount and zero amounts are skipped. A currency
            // with only such entries never appears.
            if (entry.IsRunning || entry.BillableAmountCents is not { } amount || amount == 0)
            {
                continue;
            }
            var currency = entry.Currency ?? fallbackCurrency;
            totals[currency] = totals.GetValueOrDefault(currency) + amount;
        }
        return totals.Select(t => (t.Key, t.Value)).ToList();
    }

    /// <summary>Most recent completed entries for the Recent list, newest first, duplicates (same description, project, and task) collapsed to one.</summary>
    public static List<TimeEntry> RecentEntries(IEnumerable<TimeEntry> entries, int limit = 5)
    {
        // seen fills while the query runs, after sorting, so the newest entry of each duplicate
        // group is the one kept. An entry with no task keys as "Design|p1|".
        var seen = new HashSet<string>();
        return entries.Where(e => !e.IsRunning)
            .OrderByDescending(e => e.StartAt)
            .Where(e => seen.Add($"{e.Description}|{e.Project?.Id}|{e.Task?.Id}"))
            .Take(limit)
            .ToList();
    }

    /// <summary>
    /// Comma-separated list of required fields that are unfilled (description, project, task in that order), or
    /// "" when nothing is missing; a project with no tasks never counts as missing a task.
    /// </summary>
    public static string MissingRequiredFields(
        TrackingRules? rules, string? description, bool hasProject, bool hasTask, bool projectHasTasks)
    {
        // No rules means nothing is required.
        if (rules is null)
        {
            return "";
        }
        var required = rules.RequiredFields;
        var missing = new List<string>();
        if (required.Description && string.IsNullOrWhiteSpace(description))
        {
            missing.Add(Localization.L.T("description"));
        }
        if (required.Project && !hasProject)
        {
            missing.Add(Localization.L.T("project"));
        }
        // A task can only be required when the chosen project has tasks to pick from.
        if (required.Task && !hasTask && projectHasTasks)
        {
            missing.Add(Localization.L.T("task"));
        }
        // The labels are localized. Example result: "description, task".
        return string.Join(", ", missing);
    }
}

/// <summary>A workspace membership paired with its running entry.</summary>
public sealed record OtherRunning(Membership Workspace, TimeEntry Entry);
