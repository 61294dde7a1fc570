/*
 * Keeps an integer millisecond Value and four nullable parts in sync in both directions, raising
 * change notifications for the parts. Editing a part rebuilds Value through UpdateValueFromParts,
 * and a Value change splits it back into parts through UpdatePartsFromValue. Both methods share
 * the _isUpdating flag, so the writes one makes do not restart the other. FormattedDuration is
 * computed from Value on every read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Norrelio.Controls
{
    public partial class TimeIntervalPicker : INotifyPropertyChanged
    {
        /// <summary>
        /// Set only inside the two sync methods and reset in finally, so an exception cannot leave
        /// it stuck at true.
        /// </summary>
        private bool _isUpdating = false;

        // Part 1: Hours
        private int? _hours;
        public int? Hours
        {
            get => _hours;
            set
            {
                if (_hours != value)
                {
                    // Negative hours become 0 and there is no upper cap here; only the Maximum
                    // check in UpdateValueFromParts bounds the total.
                    _hours = value.HasValue ? Math.Max(value.Value, 0) : null; // Hours can exceed 24 (e.g., 240 hours)
                    OnPropertyChanged();
                    UpdateValueFromParts();
                }
            }
        }

        // Part 2: Minutes (0-59)
        private int? _minutes;
        public int? Minutes
        {
            get => _minutes;
            set
            {
                if (_minutes != value)
                {
                    // Out-of-range minutes are clamped, not carried: 75 becomes 59, not 1h 15m.
                    _minutes = value.HasValue ? Math.Clamp(value.Value, 0, 59) : null;
                    OnPropertyChanged();
                    UpdateValueFromParts();
                }
            }
        }

        // Part 3: Seconds (0-59)
        private int? _seconds;
        public int? Seconds
        {
            get => _seconds;
            set
            {
                if (_seconds != value)
                {
                    _seconds = value.HasValue ? Math.Clamp(value.Value, 0, 59) : null;
                    OnPropertyChanged();
                    UpdateValueFromParts();
                }
            }
        }

        // Part 4: Milliseconds (0-999)
        private int? _milliseconds;
        public int? Milliseconds
        {
            get => _milliseconds;
            set
            {
                if (_milliseconds != value)
                {
                    _milliseconds = value.HasValue ? Math.Clamp(value.Value, 0, 999) : null;
                    OnPropertyChanged();
                    UpdateValueFromParts();
                }
            }
        }

        // Formatted Text readout (e.g., "1h 25m 30s 500ms (5,130,500 ms)")
        public string FormattedDuration
        {
            get => GetFormattedDuration(Value);
        }

        private void UpdatePartsFromValue()
        {
            if (_isUpdating) return;
            _isUpdating = true;

            try
            {
                int totalMs = Value;
                if (totalMs < Minimum) totalMs = Minimum;
                if (totalMs > Maximum) totalMs = Maximum;

                // Each part setter calls UpdateValueFromParts, which returns at once while the
                // flag is set, so Value is not rebuilt from half-written parts. Example: 5,130,500
                // ms gives 1 h, then 1,530,500 / 60,000 = 25 m, then 30,500 / 1,000 = 30 s, with
                // 500 ms left over.
                Hours = totalMs / 3600000;
                Minutes = (totalMs % 3600000) / 60000;
                Seconds = (totalMs % 60000) / 1000;
                Milliseconds = totalMs % 1000;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private void UpdateValueFromParts()
        {
            if (_isUpdating) return;
            _isUpdating = true;

            try
            {
                // An empty part counts as 0.
                int h = Hours ?? 0;
                int m = Minutes ?? 0;
                int s = Seconds ?? 0;
                int ms = Milliseconds ?? 0;

                // The 60L literal makes the arithmetic long. So 600 h (2,160,000,000 ms, above
                // int.MaxValue) survives until the clamp cuts it to the default Maximum of
                // 2,147,483,647.
                long totalMs = ((h * 60L + m) * 60 + s) * 1000 + ms;

                // Clamp against minimum/maximum bounds
                if (totalMs < Minimum) totalMs = Minimum;
                if (totalMs > Maximum) totalMs = Maximum;

                // The cast stays in range because Maximum is an int. The re-split that the Value
                // change callback starts returns early while the flag is still set.
                Value = (int)totalMs;
            }
            finally
            {
                _isUpdating = false;
            }
        }

        private string GetFormattedDuration(int totalMs)
        {
            if (totalMs <= 0) return "0 ms";

            var parts = new List<string>();

            int hours = totalMs / 3600000;
            int minutes = (totalMs % 3600000) / 60000;
            int seconds = (totalMs % 60000) / 1000;
            int ms = totalMs % 1000;

            // Zero units are left out, so 3,600,005 ms reads "1h 5ms (3,600,005 ms)". N0 adds
            // group separators from the current culture.
            if (hours > 0) parts.Add($"{hours}h");
            if (minutes > 0) parts.Add($"{minutes}m");
            if (seconds > 0) parts.Add($"{seconds}s");
            if (ms > 0) parts.Add($"{ms}ms");

            string joined = string.Join(" ", parts);
            return $"{joined} ({totalMs:N0} ms)";
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
