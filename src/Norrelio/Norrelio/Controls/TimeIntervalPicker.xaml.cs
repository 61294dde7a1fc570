/*
 * Declares Value, Minimum and Maximum as the picker's dependency properties, all in milliseconds.
 * Value binds two-way by default, so edits to the parts flow back to the bound source. Every Value
 * change re-splits the total into parts and refreshes the formatted readout. A Minimum or Maximum
 * change re-splits the parts without touching Value.
 */
using System.Windows;
using System.Windows.Controls;

namespace Norrelio.Controls
{
    public partial class TimeIntervalPicker : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(int),
                typeof(TimeIntervalPicker),
                new FrameworkPropertyMetadata(
                    0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnValueChanged));

        /// <summary>
        /// The defaults of 0 and int.MaxValue leave the full non-negative int range open.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(
                nameof(Minimum),
                typeof(int),
                typeof(TimeIntervalPicker),
                new PropertyMetadata(0, OnLimitsChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(
                nameof(Maximum),
                typeof(int),
                typeof(TimeIntervalPicker),
                new PropertyMetadata(int.MaxValue, OnLimitsChanged));

        public TimeIntervalPicker()
        {
            InitializeComponent();
        }

        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public int Minimum
        {
            get => (int)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public int Maximum
        {
            get => (int)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        /// <summary>
        /// Runs after Value is stored, whether the change came from a binding or from
        /// UpdateValueFromParts. FormattedDuration has no notification of its own, so it is
        /// announced here.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (TimeIntervalPicker)d;
            control.UpdatePartsFromValue();
            control.OnPropertyChanged(nameof(FormattedDuration));
        }

        /// <summary>
        /// The parts are re-derived against the new bounds, but Value keeps its stored number.
        /// </summary>
        private static void OnLimitsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (TimeIntervalPicker)d;
            control.UpdatePartsFromValue();
        }
    }
}
