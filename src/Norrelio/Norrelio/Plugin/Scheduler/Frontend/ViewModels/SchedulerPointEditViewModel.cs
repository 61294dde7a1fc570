/*
 * Backs an editor for one scheduled trigger. The constructor copies an optional SchedulerPointDto
 * into the generated backing fields, and GetDto builds a new DTO from the current values. Between
 * those two calls, the computed flags and the description follow SelectedScheduleType and
 * SelectedPayloadType through change notifications. Every edit of CronExpression re-parses it into
 * CronPreviewText, and the constructor also runs that check once. GetDto writes every field
 * whatever the schedule type, so values for types that are not selected are kept too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Norrelio.Plugin.Scheduler.Contracts;
using Cronos;

namespace Norrelio.Plugin.Scheduler.Frontend.ViewModels
{
    public partial class SchedulerPointEditViewModel : ObservableObject
    {
        /// <summary>
        /// Enum.GetValues builds a new array on each read, listing every declared member of the
        /// enum.
        /// </summary>
        public Array ScheduleTypes => Enum.GetValues(typeof(ScheduleType));
        public Array SchedulePayloadTypes => Enum.GetValues(typeof(SchedulePayloadType));

        [ObservableProperty]
        private string _id = Guid.NewGuid().ToString("D");

        [ObservableProperty]
        private string _name = "New Scheduled Trigger";

        /// <summary>
        /// The computed members below have no storage of their own, so they refresh only because
        /// this attribute raises their names when the type changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDailyTime), nameof(IsOneTime), nameof(IsCron), nameof(IsInterval), nameof(IsTimeOfDayVisible), nameof(ScheduleTypeDescription))]
        private ScheduleType _selectedScheduleType = ScheduleType.DailyTime;

        /// <summary>
        /// The default is tomorrow at local midnight, taken from DateTime.Today when the view model
        /// is built.
        /// </summary>
        [ObservableProperty]
        private DateTime? _targetDate = DateTime.Today.AddDays(1);

        [ObservableProperty]
        private string _targetTimeStr = "08:30:00";

        [ObservableProperty]
        private string _cronExpression = "0 8 * * 1-5";

        [ObservableProperty]
        private int _intervalSeconds = 60;

        /// <summary>
        /// Raises the two payload visibility flags, which are computed from this value.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomStringVisible), nameof(IsCustomIntVisible))]
        private SchedulePayloadType _selectedPayloadType = SchedulePayloadType.DateTime;

        [ObservableProperty]
        private string _customStringValue = "TRIGGERED";

        [ObservableProperty]
        private int _customIntValue = 1;

        [ObservableProperty]
        private bool _isEnabled = true;

        [ObservableProperty]
        private bool _autoResetOneTime = false;

        // Day of week toggles
        [ObservableProperty]
        private bool _isMonday = true;

        [ObservableProperty]
        private bool _isTuesday = true;

        [ObservableProperty]
        private bool _isWednesday = true;

        [ObservableProperty]
        private bool _isThursday = true;

        [ObservableProperty]
        private bool _isFriday = true;

        [ObservableProperty]
        private bool _isSaturday = false;

        [ObservableProperty]
        private bool _isSunday = false;

        /// <summary>
        /// The constructor always ends in ValidateCron, which sets this text on every path, so this
        /// initial value is always replaced.
        /// </summary>
        [ObservableProperty]
        private string _cronPreviewText = "Fires Mon-Fri at 08:00 AM";

        /// <summary>
        /// With a null dto the field initializers stay in place, which gives a new point with a
        /// fresh GUID and a Mon-Fri daily trigger at 08:30:00.
        /// </summary>
        public SchedulerPointEditViewModel(SchedulerPointDto? dto = null)
        {
            if (dto != null)
            {
                // Writing the backing fields directly raises no PropertyChanged and does not run
                // OnCronExpressionChanged. The cron check therefore runs once, at the end.
                _id = dto.Id;
                _name = dto.Name;
                _selectedScheduleType = dto.ScheduleType;
                if (dto.TargetDateTime.HasValue)
                {
                    // LocalDateTime converts the stored offset to this machine's zone, so the date
                    // and time shown are local.
                    _targetDate = dto.TargetDateTime.Value.LocalDateTime.Date;
                    _targetTimeStr = dto.TargetDateTime.Value.LocalDateTime.ToString("HH:mm:ss");
                }
                // A one-time point takes its time of day from TargetDateTime; "hh" here is the
                // TimeSpan hours field, not a 12-hour clock.
                if (dto.TargetTime.HasValue && !(dto.ScheduleType == ScheduleType.OneTime && dto.TargetDateTime.HasValue))
                {
                    _targetTimeStr = dto.TargetTime.Value.ToString("hh\\:mm\\:ss");
                }
                _cronExpression = dto.CronExpression;
                _intervalSeconds = dto.IntervalSeconds;
                _selectedPayloadType = dto.PayloadType;
                _customStringValue = dto.CustomStringValue;
                _customIntValue = dto.CustomIntValue;
                _isEnabled = dto.Enabled;
                _autoResetOneTime = dto.AutoResetOneTime;

                // A null list clears every toggle, including the Mon-Fri defaults. A day listed
                // twice still sets only one flag.
                var days = dto.DaysOfWeek ?? new List<DayOfWeek>();
                _isMonday = days.Contains(DayOfWeek.Monday);
                _isTuesday = days.Contains(DayOfWeek.Tuesday);
                _isWednesday = days.Contains(DayOfWeek.Wednesday);
                _isThursday = days.Contains(DayOfWeek.Thursday);
                _isFriday = days.Contains(DayOfWeek.Friday);
                _isSaturday = days.Contains(DayOfWeek.Saturday);
                _isSunday = days.Contains(DayOfWeek.Sunday);
            }

            ValidateCron();
        }

        public bool IsDailyTime => SelectedScheduleType == ScheduleType.DailyTime;
        public bool IsOneTime => SelectedScheduleType == ScheduleType.OneTime;
        public bool IsCron => SelectedScheduleType == ScheduleType.Cron;
        public bool IsInterval => SelectedScheduleType == ScheduleType.Interval;

        /// <summary>
        /// Only daily and one-time points use a time of day.
        /// </summary>
        public bool IsTimeOfDayVisible => IsDailyTime || IsOneTime;

        public bool IsCustomStringVisible => SelectedPayloadType == SchedulePayloadType.CustomString;
        public bool IsCustomIntVisible => SelectedPayloadType == SchedulePayloadType.Int32;

        public string ScheduleTypeDescription
        {
            get
            {
                return SelectedScheduleType switch
                {
                    ScheduleType.DailyTime => "Triggers automatically at a specific time of day on selected active days of the week.",
                    ScheduleType.OneTime => "Triggers once at a specific date and time, with option to auto-disable after firing.",
                    ScheduleType.Cron => "Triggers based on a standard 5-field Cron expression (minute hour day-of-month month day-of-week).",
                    ScheduleType.Interval => "Triggers repeatedly at a fixed recurring interval specified in seconds.",
                    _ => string.Empty
                };
            }
        }

        /// <summary>
        /// The toolkit calls this after the CronExpression setter has stored a changed value, so
        /// the preview follows each edit.
        /// </summary>
        partial void OnCronExpressionChanged(string value)
        {
            ValidateCron();
        }

        private void ValidateCron()
        {
            if (string.IsNullOrWhiteSpace(CronExpression))
            {
                CronPreviewText = "Enter a valid Cron expression (5 fields: min hr dom mon dow)";
                return;
            }

            try
            {
                var expr = CronExpression.Trim();
                // CronFormat.Standard accepts five fields with no seconds. A six-field or
                // malformed expression throws, and the catch below reports it.
                var parsed = Cronos.CronExpression.Parse(expr, CronFormat.Standard);
                // DateTime.UtcNow has Kind Utc, as Cronos needs for this overload, and the result
                // is in UTC. For "0 8 * * 1-5" read on a Saturday, the preview shows the coming
                // Monday at 08:00:00.
                var next = parsed.GetNextOccurrence(DateTime.UtcNow);
                if (next.HasValue)
                {
                    CronPreviewText = $"Valid Cron. Next occurrence (UTC): {next.Value:yyyy-MM-dd HH:mm:ss}";
                }
                else
                {
                    CronPreviewText = "Valid Cron. No upcoming occurrences.";
                }
            }
            catch (Exception ex)
            {
                // Every parse error becomes preview text, so typing an invalid expression never
                // throws into the binding.
                CronPreviewText = "Invalid Cron: " + ex.Message;
            }
        }

        public SchedulerPointDto GetDto()
        {
            // The text is a time of day: "8" is 08:00, "8:30" and "08:30:15" as written. Falls back
            // to 08:00 when it does not parse, so a day count ("1.02:00:00") never reaches the date
            // below.
            TimeSpan time = TimeSpan.FromHours(8);
            // The "%" lets the single-letter "h" pattern act as a custom format. Null or blank
            // text fails to parse and keeps 08:00.
            if (TimeSpan.TryParseExact(TargetTimeStr?.Trim(), new[] { "%h", @"h\:m", @"h\:m\:s" }, System.Globalization.CultureInfo.InvariantCulture, out var parsedTime))
            {
                time = parsedTime;
            }

            // Combine date and time into a DateTimeOffset
            DateTimeOffset? combined = null;
            // Without a date, TargetDateTime is null even for a one-time point, while TargetTime
            // is still set.
            if (TargetDate.HasValue)
            {
                // .Date drops any time already on TargetDate, so for a target of tomorrow with
                // text "9:05" the result is tomorrow at 09:05:00.
                var localBasis = TargetDate.Value.Date.Add(time);
                // This constructor takes the offset from the local zone for a Local or Unspecified
                // value, which matches the LocalDateTime conversion used when loading.
                combined = new DateTimeOffset(localBasis);
            }

            // Days are always added Monday through Sunday, whatever order they were toggled in.
            var selectedDays = new List<DayOfWeek>();
            if (IsMonday) selectedDays.Add(DayOfWeek.Monday);
            if (IsTuesday) selectedDays.Add(DayOfWeek.Tuesday);
            if (IsWednesday) selectedDays.Add(DayOfWeek.Wednesday);
            if (IsThursday) selectedDays.Add(DayOfWeek.Thursday);
            if (IsFriday) selectedDays.Add(DayOfWeek.Friday);
            if (IsSaturday) selectedDays.Add(DayOfWeek.Saturday);
            if (IsSunday) selectedDays.Add(DayOfWeek.Sunday);

            // A blank Id gets a fresh GUID. An interval of 0 or -5 seconds is stored as 1.
            return new SchedulerPointDto
            {
                Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("D") : Id,
                Name = Name.Trim(),
                ScheduleType = SelectedScheduleType,
                TargetDateTime = combined,
                TargetTime = time,
                DaysOfWeek = selectedDays,
                CronExpression = CronExpression.Trim(),
                IntervalSeconds = IntervalSeconds < 1 ? 1 : IntervalSeconds,
                PayloadType = SelectedPayloadType,
                CustomStringValue = CustomStringValue,
                CustomIntValue = CustomIntValue,
                Enabled = IsEnabled,
                AutoResetOneTime = AutoResetOneTime
            };
        }
    }
}
