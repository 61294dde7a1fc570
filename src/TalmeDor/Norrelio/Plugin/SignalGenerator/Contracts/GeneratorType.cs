/*
 * Names the generator kinds a signal point can use, each handled in
 * SignalMathEngine.EvaluatePoint; JSON stores them as names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Norrelio.Plugin.SignalGenerator.Contracts
{
    [System.Text.Json.Serialization.JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GeneratorType
    {
        SineWave,
        SquareWave,
        TriangleWave,
        SawtoothWave,
        StepWave,
        TrapezoidalProfile,
        WhiteNoise,
        RandomWalk,
        HeartbeatPulse,
        AnomalySpike,
        StateMachine,
        SequencePlayer,
        JsonTemplate
    }
}
