using System.Text.Json.Nodes;

namespace LanraVia.Core;

/// <summary>
/// The monthly salary reminder: once enabled, from the configured
/// day/time each month it nudges the user to record the salary, as
/// long as nothing from an employer shows up in the month.
/// </summary>
/// <remarks>
/// The domain only answers "is it due?" and "when would the next
/// notification be?"; scheduling the actual notification is a platform
/// concern (the app schedules it through its tray notifier).
/// </remarks>
public sealed record SalaryReminder {
    public bool IsEnabled { get; init; }

    /// <summary>1...28 — capped so it exists in February too.</summary>
    public int Day { get; init; }

    /// <summary>0...23.</summary>
    public int Hour { get; init; }

    public SalaryReminder(bool isEnabled = false, int day = 27, int hour = 9) {
        IsEnabled = isEnabled;
        // Out-of-range input is clamped rather than rejected, so FromJson never fails on day or
        // hour: day 0 becomes 1, day 31 becomes 28, and hour 25 becomes 23.
        Day = Math.Min(Math.Max(day, 1), 28);
        Hour = Math.Min(Math.Max(hour, 0), 23);
    }

    /// <summary>Has the reminder to go out <paramref name="today"/> (at the
    /// configured hour, or after it)? No if salary is already there or
    /// unemployment is in progress.</summary>
    public bool IsDue(DateTime today, Ledger ledger) =>
        IsEnabled && (today.Day > Day || today.Day == Day && today.Hour >= Hour) && !ledger.HasSalary(today) && !ledger.IsUnemployed(today);

    /// <summary>
    /// When should the next reminder notification fire — today if
    /// today's reminder hasn't been notified yet, or next month's
    /// reminder otherwise? Null if the reminder is off or unemployment
    /// is underway (a new period cancels any scheduled reminder).
    /// </summary>
    public DateTime? NextNotification(DateTime now, Ledger ledger) {
        // A period still in progress blocks every month, so the loop below is skipped entirely
        // rather than run to its end.
        if (!IsEnabled || ledger.CurrentUnemployment is not null) return null;

        var monthStart = Cal.StartOfMonth(now);
        // Candidate months: the current one first, then the following
        // ones: 13 in all, a year ahead.
        for (int offset = 0; offset <= 12; offset++) {
            var month = monthStart.AddMonths(offset);
            // Day is clamped to 28 or lower, so this constructor cannot throw for any month,
            // February included.
            var candidate = new DateTime(month.Year, month.Month, Day, Hour, 0, 0);
            // With Day 27 and Hour 9, on the 27th at 10:00 this month's slot is in the past and
            // the search moves on to next month's 27th.
            if (candidate <= now) continue; // today's slot already passed
            // Only for the current month: no need to remind when salary
            // is already there. Fully recorded months of disemployment
            // are skipped: unemployment in progress has no reminders.
            if (offset == 0 && ledger.HasSalary(now)) continue;
            // A month covered by a closed unemployment period is skipped, and the search tries the
            // next month.
            if (ledger.IsUnemployed(candidate)) continue;
            return candidate;
        }
        // This is reached only when all 13 candidates were skipped, which means a year of recorded
        // unemployment or a salary followed by such a year.
        return null;
    }

    public JsonObject ToJson() => J.Obj(
        ("isEnabled", J.Bool(IsEnabled)),
        ("day", J.Int(Day)),
        ("hour", J.Int(Hour)));

    /// <summary>
    /// Missing keys fall back to the same defaults as the constructor, so settings written before
    /// these fields existed loads with the reminder off on day 27 at 9.
    /// </summary>
    public static SalaryReminder FromJson(JsonObject json) => new(
        J.GetBool(json, "isEnabled") ?? false,
        J.GetInt(json, "day") ?? 27,
        J.GetInt(json, "hour") ?? 9);
}
