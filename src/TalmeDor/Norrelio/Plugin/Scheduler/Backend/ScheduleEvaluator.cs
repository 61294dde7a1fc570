using System;
using Norrelio.Plugin.Scheduler.Contracts;

namespace Norrelio.Plugin.Scheduler.Backend;

/// <summary>
/// Pure, static logic evaluator for deterministic scheduler time checks.
/// Decoupled from running thread contexts.
/// </summary>
public static class ScheduleEvaluator
{
    /// <summary>
    /// Resolves the requested System.TimeZoneInfo reference.
    /// </summary>
    public static TimeZoneInfo ResolveTimeZone(string? timeZoneId)
    {
        // Null, blank or "Local" in any letter case all map to the machine's local zone; "UTC" in
        // any case maps to UTC without a lookup.
        if (string.IsNullOrWhiteSpace(timeZoneId) || timeZoneId.Equals("Local", StringComparison.OrdinalIgnoreCase))
        {
            return TimeZoneInfo.Local;
        }
        if (timeZoneId.Equals("UTC", StringComparison.OrdinalIgnoreCase))
        {
            return TimeZoneInfo.Utc;
        }

        // An unknown or malformed zone id falls back to local time instead of throwing, so a bad
        // setting shifts firing times rather than stopping the scheduler.
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch
        {
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// Evaluates if a schedule point should trigger given the current UTC time.
    /// Ensures exactly-once firing within the same calendar day / cron window.
    /// </summary>
    public static bool ShouldFire(
        SchedulerPointDto point,
        DateTimeOffset now,
        DateTimeOffset? lastFired,
        TimeZoneInfo tzInfo)
    {
        if (!point.Enabled) return false;

        var localTime = TimeZoneInfo.ConvertTime(now, tzInfo);

        switch (point.ScheduleType)
        {
            case ScheduleType.OneTime:
                if (!point.TargetDateTime.HasValue) return false;
                // Any recorded firing blocks a one-time point for good; the record lives only in
                // memory, so a restart can fire a past target again.
                if (lastFired.HasValue) return false; // Fired once already

                var targetLocal = TimeZoneInfo.ConvertTime(point.TargetDateTime.Value, tzInfo);
                // Fires on the first tick at or after the target, so a target already in the past
                // fires right after start.
                return localTime >= targetLocal;

            case ScheduleType.DailyTime:
                if (!point.TargetTime.HasValue) return false;

                // Check day of week match
                if (point.DaysOfWeek != null && point.DaysOfWeek.Count > 0)
                {
                    // An empty or null day list means every day.
                    if (!point.DaysOfWeek.Contains(localTime.DayOfWeek)) return false;
                }

                var targetTimeSpan = point.TargetTime.Value;
                // Has current time reached target or surpassed it today?
                if (localTime.TimeOfDay < targetTimeSpan) return false;

                // Evaluate if already fired today
                if (lastFired.HasValue)
                {
                    var lastFiredLocal = TimeZoneInfo.ConvertTime(lastFired.Value, tzInfo);
                    // Dates are compared in the schedule's zone, so at most one firing per local
                    // calendar day; with a 08:00 target, starting at 09:30 still fires once that
                    // day.
                    if (lastFiredLocal.Date == localTime.Date)
                    {
                        return false; // Already fired today
                    }
                }

                return true;

            case ScheduleType.Cron:
                if (string.IsNullOrWhiteSpace(point.CronExpression)) return false;

                try
                {
                    var expr = Cronos.CronExpression.Parse(point.CronExpression.Trim(), Cronos.CronFormat.Standard);

                    // The reference point for next logical firing is lastFired or (now - 1s fallback)
                    var lastRef = lastFired ?? now.AddSeconds(-1);
                    // Exclusive of the reference, so the occurrence just fired is never returned
                    // again.
                    var nextLocalNullable = expr.GetNextOccurrence(lastRef.UtcDateTime, tzInfo, inclusive: false);

                    if (nextLocalNullable.HasValue)
                    {
                        // If the next occurrence has already passed the current time, trigger it
                        return nextLocalNullable.Value <= now.UtcDateTime;
                    }
                }
                catch
                {
                    // A parse failure is swallowed on every tick; the point simply never fires.
                    return false; // Invalid cron expression fails gracefully
                }
                return false;

            case ScheduleType.Interval:
                // Zero or negative intervals disable the point.
                if (point.IntervalSeconds <= 0) return false;
                // The first tick after start fires at once, then every IntervalSeconds, timed from
                // the tick time; half a second allows for the tick's jitter.
                if (!lastFired.HasValue) return true;
                return (now - lastFired.Value).TotalSeconds >= point.IntervalSeconds - 0.5;

            default:
                return false;
        }
    }
}
