using System;
using System.Collections.Generic;

namespace Norrelio.Plugin.Scheduler.Contracts;

/// <summary>
/// Defines the specific schedule evaluation mode.
/// </summary>
public enum ScheduleType
{
    /// <summary>Fires daily at local time-of-day.</summary>
    DailyTime,
    /// <summary>Fires exactly once at target local DateTimeOffset.</summary>
    OneTime,
    /// <summary>Standard 5-part crontab evaluation.</summary>
    Cron,
    /// <summary>Fires every N seconds.</summary>
    Interval
}

/// <summary>
/// Defines the value representation format to emit for payloads.
/// </summary>
public enum SchedulePayloadType
{
    /// <summary>ISO 8601 compliant DateTime string.</summary>
    DateTime,
    /// <summary>Unix timestamp in seconds.</summary>
    UnixTimeSeconds,
    /// <summary>Unix timestamp in milliseconds (Int64).</summary>
    UnixTimeMilliseconds,
    /// <summary>Fires/toggles a Bool true.</summary>
    Bool,
    /// <summary>Emits a custom pre-configured string value.</summary>
    CustomString,
    /// <summary>Emits a custom pre-configured Int32 value.</summary>
    Int32
}

/// <summary>
/// Physical definition of an individual schedule trigger point.
/// </summary>
public class SchedulerPointDto
{
    /// <summary>
    /// A new random id per instance; points loaded from JSON keep their stored id, and the adapter
    /// keys firing history by it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = "New Scheduled Trigger";
    public ScheduleType ScheduleType { get; set; } = ScheduleType.DailyTime;

    // DailyTime properties
    public TimeSpan? TargetTime { get; set; } = new TimeSpan(8, 0, 0); // 08:00
    /// <summary>
    /// Defaults to weekdays; an empty list makes a daily point fire every day.
    /// </summary>
    public List<DayOfWeek> DaysOfWeek { get; set; } = new List<DayOfWeek> { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };

    // OneTime properties
    public DateTimeOffset? TargetDateTime { get; set; }

    // Cron properties
    public string CronExpression { get; set; } = "0 8 * * 1-5";

    // Interval properties
    public int IntervalSeconds { get; set; } = 60;

    // Payload Emission properties
    public SchedulePayloadType PayloadType { get; set; } = SchedulePayloadType.DateTime;
    /// <summary>
    /// Used only when PayloadType is CustomString.
    /// </summary>
    public string CustomStringValue { get; set; } = "TRIGGERED";
    /// <summary>
    /// Used only when PayloadType is Int32.
    /// </summary>
    public int CustomIntValue { get; set; } = 1;

    // Execution Controls
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// When true, a one-time point also turns itself off after firing.
    /// </summary>
    public bool AutoResetOneTime { get; set; } = false;
}

/// <summary>
/// Holds global scheduler settings and collective points configurations.
/// </summary>
public class SchedulerSettingsDto
{
    /// <summary>
    /// Null, blank or "Local" means the machine zone; an unknown id also falls back to it.
    /// </summary>
    public string TimeZoneId { get; set; } = "Local";
    public int EvaluationIntervalSeconds { get; set; } = 1;
    public List<SchedulerPointDto> Points { get; set; } = new List<SchedulerPointDto>();
}
