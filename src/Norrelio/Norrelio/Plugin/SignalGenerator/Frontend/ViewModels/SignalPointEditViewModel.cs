/*
 * Backs an editor form for one signal point by copying a SignalPointDto's identity fields and
 * named parameters into observable properties, then rebuilding a new DTO from them. The
 * constructor pulls every parameter with a fallback default, and GetPoint writes every parameter
 * back, whatever generator type is chosen. The Is* flags are computed from GeneratorType and are
 * re-announced whenever it changes, so the view can show only the inputs that apply to the
 * selected generator.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.SignalGenerator.Contracts;



namespace Norrelio.Plugin.SignalGenerator.Frontend.ViewModels
{
    public partial class SignalPointEditViewModel : ObservableObject
    {
        /// <summary>
        /// Read only in the constructor; GetPoint builds a fresh DTO and never writes to this one.
        /// </summary>
        private readonly SignalPointDto _originalDto;

        /// <summary>
        /// The toolkit's source generator turns each of these fields into a public property, such
        /// as Id, that raises change notifications.
        /// </summary>
        [ObservableProperty] private string _id;
        [ObservableProperty] private string _displayName;
        [ObservableProperty] private string _path;
        [ObservableProperty] private SourceValueType _outputType;
        [ObservableProperty] private GeneratorType _generatorType;

        /// <summary>
        /// Distinct drops repeated values, so enum members that share one underlying value appear
        /// once in the list.
        /// </summary>
        public Array OutputTypes => Enum.GetValues<SourceValueType>().Distinct().ToArray();
        public Array GeneratorTypes => Enum.GetValues(typeof(GeneratorType));

        /// <summary>
        /// True for the four periodic generators; IsSquare is also true for SquareWave, so a square
        /// wave shows both the shared inputs and its own.
        /// </summary>
        public bool IsSineOrWave => GeneratorType == GeneratorType.SineWave || GeneratorType == GeneratorType.SquareWave || GeneratorType == GeneratorType.TriangleWave || GeneratorType == GeneratorType.SawtoothWave;
        public bool IsSquare => GeneratorType == GeneratorType.SquareWave;
        public bool IsStep => GeneratorType == GeneratorType.StepWave;
        public bool IsTrapezoid => GeneratorType == GeneratorType.TrapezoidalProfile;
        public bool IsNoise => GeneratorType == GeneratorType.WhiteNoise;
        public bool IsRandomWalk => GeneratorType == GeneratorType.RandomWalk;
        public bool IsAnomaly => GeneratorType == GeneratorType.AnomalySpike;
        public bool IsSequence => GeneratorType == GeneratorType.SequencePlayer;
        public bool IsJsonTemplate => GeneratorType == GeneratorType.JsonTemplate;

        // === PARAMETRI ===
        [ObservableProperty] private double _amplitude = 10, _frequencyHz = 0.1, _offset = 20, _phaseDegrees = 0, _noiseLevel = 0;
        [ObservableProperty] private double _highValue = 1, _lowValue = 0, _dutyCyclePct = 50;
        /// <summary>
        /// Integer fields hold counts and millisecond durations, and their GetParameter calls use
        /// int defaults.
        /// </summary>
        [ObservableProperty] private double _minValue = 0, _maxValue = 100, _stepDelta = 5; [ObservableProperty] private int _stepsCount = 5, _stepDurationMs = 1000;
        [ObservableProperty] private double _idleValue = 0, _targetValue = 100; [ObservableProperty] private int _rampUpMs = 2000, _holdMs = 5000, _rampDownMs = 2000, _restMs = 3000;
        [ObservableProperty] private double _mean = 50, _stdDev = 5, _maxStepDelta = 0.5;
        [ObservableProperty] private double _baselineValue = 22, _spikeProbabilityPct = 5, _spikeMagnitude = 50; [ObservableProperty] private int _spikeDurationMs = 500;
        [ObservableProperty] private string _rawSequenceData = "10,20,50,80,30";
        [ObservableProperty] private string _templateText = "{\"deviceId\": \"SIM-01\", \"temp\": {Sensors/Temp}}";

        public SignalPointEditViewModel(SignalPointDto? dto = null)
        {
            // A null argument gives a blank DTO, so every property below takes its fallback value.
            _originalDto = dto ?? new SignalPointDto();
            // These assignments go through the generated setters, so setting GeneratorType also
            // runs OnGeneratorTypeChanged.
            Id = _originalDto.Id; DisplayName = _originalDto.DisplayName; Path = _originalDto.Path; OutputType = _originalDto.OutputType; GeneratorType = _originalDto.GeneratorType;

            // Each call reads the named parameter or returns the given default; for example, a DTO
            // with no "Amplitude" entry yields 10.0.
            Amplitude = _originalDto.GetParameter("Amplitude", 10.0); FrequencyHz = _originalDto.GetParameter("FrequencyHz", 0.1);
            Offset = _originalDto.GetParameter("Offset", 20.0); PhaseDegrees = _originalDto.GetParameter("PhaseDegrees", 0.0);
            NoiseLevel = _originalDto.GetParameter("NoiseLevel", 0.0); HighValue = _originalDto.GetParameter("HighValue", 1.0);
            LowValue = _originalDto.GetParameter("LowValue", 0.0); DutyCyclePct = _originalDto.GetParameter("DutyCyclePct", 50.0);
            MinValue = _originalDto.GetParameter("MinValue", 0.0); MaxValue = _originalDto.GetParameter("MaxValue", 100.0);
            StepDelta = _originalDto.GetParameter("StepDelta", 5.0); StepsCount = _originalDto.GetParameter("StepsCount", 5);
            StepDurationMs = _originalDto.GetParameter("StepDurationMs", 1000); IdleValue = _originalDto.GetParameter("IdleValue", 0.0);
            TargetValue = _originalDto.GetParameter("TargetValue", 100.0); RampUpMs = _originalDto.GetParameter("RampUpMs", 2000);
            HoldMs = _originalDto.GetParameter("HoldMs", 5000); RampDownMs = _originalDto.GetParameter("RampDownMs", 2000); RestMs = _originalDto.GetParameter("RestMs", 3000);
            Mean = _originalDto.GetParameter("Mean", 50.0); StdDev = _originalDto.GetParameter("StdDev", 5.0); MaxStepDelta = _originalDto.GetParameter("MaxStepDelta", 0.5);
            BaselineValue = _originalDto.GetParameter("BaselineValue", 22.0); SpikeProbabilityPct = _originalDto.GetParameter("SpikeProbabilityPct", 5.0);
            SpikeMagnitude = _originalDto.GetParameter("SpikeMagnitude", 50.0); SpikeDurationMs = _originalDto.GetParameter("SpikeDurationMs", 500);
            // The string fallbacks repeat the field initializers, so a new point starts with a
            // five-value sequence and a sample template.
            RawSequenceData = _originalDto.GetParameter("RawSequenceData", "10,20,50,80,30");
            TemplateText = _originalDto.GetParameter("TemplateText", "{\"deviceId\": \"SIM-01\", \"temp\": {Sensors/Temp}}");
        }

        /// <summary>
        /// Returns a new DTO on each call, so parameters stored on the original under names not
        /// listed here are not carried over.
        /// </summary>
        public SignalPointDto GetPoint()
        {
            // A blank or whitespace Id is replaced by a new GUID in "N" format, 32 hex digits
            // without hyphens, so a saved point always has an Id.
            var dto = new SignalPointDto { Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id, DisplayName = DisplayName, Path = Path, OutputType = OutputType, GeneratorType = GeneratorType };
            // Parameters for all generator types are saved, not only the selected one, so
            // switching type back later restores the earlier values.
            dto.SetParameter("Amplitude", Amplitude); dto.SetParameter("FrequencyHz", FrequencyHz); dto.SetParameter("Offset", Offset); dto.SetParameter("PhaseDegrees", PhaseDegrees); dto.SetParameter("NoiseLevel", NoiseLevel);
            dto.SetParameter("HighValue", HighValue); dto.SetParameter("LowValue", LowValue); dto.SetParameter("DutyCyclePct", DutyCyclePct);
            dto.SetParameter("MinValue", MinValue); dto.SetParameter("MaxValue", MaxValue); dto.SetParameter("StepDelta", StepDelta); dto.SetParameter("StepsCount", StepsCount); dto.SetParameter("StepDurationMs", StepDurationMs);
            dto.SetParameter("IdleValue", IdleValue); dto.SetParameter("TargetValue", TargetValue); dto.SetParameter("RampUpMs", RampUpMs); dto.SetParameter("HoldMs", HoldMs); dto.SetParameter("RampDownMs", RampDownMs); dto.SetParameter("RestMs", RestMs);
            dto.SetParameter("Mean", Mean); dto.SetParameter("StdDev", StdDev); dto.SetParameter("MaxStepDelta", MaxStepDelta);
            dto.SetParameter("BaselineValue", BaselineValue); dto.SetParameter("SpikeProbabilityPct", SpikeProbabilityPct); dto.SetParameter("SpikeMagnitude", SpikeMagnitude); dto.SetParameter("SpikeDurationMs", SpikeDurationMs);
            dto.SetParameter("RawSequenceData", RawSequenceData); dto.SetParameter("TemplateText", TemplateText);
            return dto;
        }

        /// <summary>
        /// Called by the generated GeneratorType setter after the value changes; the Is* properties
        /// have no notifications of their own, so without these calls bound controls would keep the
        /// old visibility.
        /// </summary>
        partial void OnGeneratorTypeChanged(GeneratorType value)
        {
            OnPropertyChanged(nameof(IsSineOrWave)); OnPropertyChanged(nameof(IsSquare)); OnPropertyChanged(nameof(IsStep));
            OnPropertyChanged(nameof(IsTrapezoid)); OnPropertyChanged(nameof(IsNoise)); OnPropertyChanged(nameof(IsRandomWalk));
            OnPropertyChanged(nameof(IsAnomaly)); OnPropertyChanged(nameof(IsSequence)); OnPropertyChanged(nameof(IsJsonTemplate));
        }
    }
}
